/*
 * Platform service that gives the default language code, which Language.Default checks against its
 * table.
 */
namespace Miracle.Services
{
    public interface ICulture
    {
        string DefaultLanguage { get; }
    }
}

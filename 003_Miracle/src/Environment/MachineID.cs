/*
 * Maps numeric machine ids to model names through one shared instance; the private constructor
 * stops other instances.
 */
using System.Collections.Generic;
using ALBETO.MK.Device;
using Miracle.Resx;

namespace Miracle.Environment
{
    public class MachineID : IMachineID
    {
        private MachineID() { }

        /// <summary>
        /// Ids are not contiguous: 2 to 4 have no entry and map to an empty name.
        /// </summary>
        private static readonly Dictionary<int, string> MiracleID = new Dictionary<int, string>
        {
            [  1] = "Miracle-A5",
            [  5] = "Miracle-A9",
            [  6] = "Miracle-A6P",
            [  7] = "Miracle-A7",
            [  8] = "Miracle-A4",
            [  9] = "Miracle-C300",
            [ 10] = "Miracle-V7",
            [ 11] = "Miracle-C800",
            [ 12] = "Miracle-OEM",
            [ 13] = "Miracle-A30",
            [ 14] = "Miracle-C888",
            [ 15] = "Miracle-A9P",
            [ 16] = "Miracle-A80",
            [ 17] = "Miracle-A40",
            [ 18] = "Miracle-A Decoder",
            [ 19] = "Miracle-A9S",
            [ 20] = "Miracle-A9S Auto",
            [ 21] = "Miracle-S10 Light",
            [ 22] = "Miracle-S10",
            [ 23] = "Miracle-S10 OEM",
            [ 24] = "Miracle-S10P",
            [ 25] = "Miracle-A9 Edge",
            [ 26] = "Miracle-JD",
        };

        public static readonly MachineID Instance = new MachineID();

        #region Public Methods

        /// <summary>
        /// An unknown id returns an empty string instead of throwing.
        /// </summary>
        public string GetName(int id) => MiracleID.ContainsKey(id) ? MiracleID[id] : string.Empty;

        /// <summary>
        /// int.Parse throws on non-numeric or out-of-range text; e.g. "12" gives "Miracle-OEM".
        /// </summary>
        public string GetName(string id) => GetName(int.Parse(id));

        #endregion
    }
}

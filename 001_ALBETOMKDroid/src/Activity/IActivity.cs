/*
 * Events an activity raises when resumed and when an activity result arrives.
 */
using System;
using Android.Content;

namespace ALBETO.MK.Droid.Activity
{
    public interface IActivity
    {
        event Action Resumed;

        event Action<int, Android.App.Result, Intent> ActivityResult;
    }
}

/*
 * Forms activity that sets up Xamarin.Essentials when created and passes permission results on to
 * it. After the base handling, it raises Resumed and ActivityResult, so code holding the activity
 * as an IActivity can react to a resume or to the result of an activity it started.
 */
using System;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Xamarin.Essentials;
using Xamarin.Forms.Platform.Android;

namespace ALBETO.MK.Droid.Activity
{
    public class BaseActivity : FormsAppCompatActivity, IActivity
    {
        public event Action Resumed;

        public event Action<int, Android.App.Result, Intent> ActivityResult;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Registers this activity with Xamarin.Essentials, whose Platform.CurrentActivity the
            // Bluetooth LE class reads when it is constructed.
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
        }

        protected override void OnResume()
        {
            base.OnResume();
            Resumed?.Invoke();
        }

        protected override void OnActivityResult(int requestCode, Android.App.Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            ActivityResult?.Invoke(requestCode, resultCode, data);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}

/*
 * Receives the browser's OAuth redirect to the app's custom scheme and "/oauth2redirect" path. It
 * turns the intent's data into a Uri, hands it to the authenticator held in MainActivity.Auth (if
 * one exists), then finishes itself.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace loadpad.Droid
{
    [Activity(
    Label = "GoogleAuthInterceptor")]
    [IntentFilter(
    new[] { Android.Content.Intent.ActionView },
    Categories = new[]
      {
        Android.Content.Intent.CategoryDefault,
        Android.Content.Intent.CategoryBrowsable,
      },
    DataSchemes = new[]
      {
        "com.example.loadsol",
      },
    DataPaths = new[]
    {
        "/oauth2redirect",
    })]
    public class GoogleAuthInterceptor : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            var uri = new Uri(this.Intent.Data.ToString());

            // Load redirectUrl page
            MainActivity.Auth?.OnPageLoading(uri);
            Finish();
            OnBackPressed();
            OnBackPressed();
        }
    }
}

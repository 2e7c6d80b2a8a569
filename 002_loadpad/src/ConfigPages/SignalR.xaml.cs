/*
 * Page whose binding context is a SignalRViewModel it creates itself. Each time the page appears
 * it awaits Connect on that model, and each time it disappears it awaits Disconnect, always after
 * the base call.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using loadpad.Helpers;

namespace loadpad.ConfigPages
{
    public partial class SignalR : ContentPage
    {
	    private readonly SignalRViewModel viewModel;

        public SignalR()
        {
            InitializeComponent();

            viewModel = new SignalRViewModel();

            BindingContext = viewModel;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            await viewModel.Connect();
        }

        protected override async void OnDisappearing()
        {
            base.OnDisappearing();

            await viewModel.Disconnect();
        }
    }
}

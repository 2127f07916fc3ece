/*
 * Connects the page's buttons, list taps and appearance to a Control built around the page's
 * binding-context Data, and hands that same Control to the caller through an out parameter. Each
 * handler awaits or calls the matching Control method. Only the out-parameter constructor creates
 * the Control.
 */
using System;
using Newtonsoft.Json;
using PelneZo.Controllers;
using PelneZo.Models;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PelneZo
{
    public partial class MainPage : ContentPage
    {
        Data _data;
        Control _control;

        public MainPage()
        {
            InitializeComponent();
        }

        public MainPage(out Control control)
        {
            InitializeComponent();

            // Runs after InitializeComponent, where the XAML can set BindingContext; the as cast
            // yields null if it is not Data.
            _data = BindingContext as Data;
            _control = new Control(_data);

            control = _control;
        }

        protected override async void OnAppearing()
        {
            await _control.OnAppearingAsync();
        }

        async void OnSyncClicked(object sender, EventArgs args)
        {
            await _control.SyncTimeAsync(true, 0);
        }

        async void OnStartClicked(object sender, EventArgs args)
        {
            await _control.StartTimerSync();
        }

        async void OnGunCodePasteClicked(object sender, EventArgs args)
        {
            await _control.GunCodePasteAsync();
        }

        async void OnStopClicked(object sender, EventArgs args)
        {
            _control.StopTimer();
        }

        async void OnClearClicked(object sender, EventArgs args)
        {
            // Results are cleared only when the user picks Yes.
            if (await DisplayAlert("Warning", "Do you want to clear all results?", "Yes", "No"))
                _control.ClearTimer();
        }

        public Data Data => _data;

        async void TimeListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Null events and items that are not Start are ignored.
            if (!(e?.Item is Start item)) return;

            var gunCodeStr = item.GunCode.ToString();

            await Clipboard.SetTextAsync(gunCodeStr);
            // The status goes through Data, so the confirmation appears wherever the page binds to
            // Status.
            _data.Status = $"GunCode {gunCodeStr} copied";
        }
    }
}

using PelneZo.Controllers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

[assembly: XamlCompilation(XamlCompilationOptions.Compile)]
namespace PelneZo
{
    public partial class App : Application
    {
        private Control _control;
        public App ()
        {
            InitializeComponent ();
            // This has to run in the constructor, because OnStart, OnSleep and OnResume call
            // _control without a null check.
            MainPage = new MainPage(out _control);// receive the base controller object.
        }

		/// <summary>
		/// Forwards the start event of the application to the controller.
		/// </summary>
		protected override void OnStart ()
        {
            _control.OnStart();
        }


        /// <summary>
        /// Forwards the sleep event of the application to the controller.
        /// </summary>
        protected override void OnSleep ()
        {
            _control.OnSleep();
        }
        /// <summary>
        /// Forwards the resume event of the application to the controller.
        /// </summary>
        protected override void OnResume ()
        {
            _control.OnResume();
        }
    }
}

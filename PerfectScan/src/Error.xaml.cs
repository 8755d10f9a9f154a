/*
 * Shows a crash page and, when constructed, posts the text in errorMessage as a report on a
 * background thread. The app's unhandled-exception handler fills errorMessage before it navigates
 * here. Both the Ignore button and the hardware Back key lead to the main page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System.Threading;
using Rest;
using PerfectScan;
using System.Net;

namespace PerfectScan
{
    public partial class Error : PhoneApplicationPage
    {
        public static string errorMessage = @"error data not available";

        public Error()
        {
            InitializeComponent();
            Thread t = new Thread(new ParameterizedThreadStart(SendRaport));
            t.Start(errorMessage);
        }

        private void GoToMainPage()
        {
            NavigationService.Navigate(new Uri("/MainPage.xaml",UriKind.Relative));
        }

        /// <summary>
        /// Posts the client id and the report text to the report URL. The reply is ignored, and any
        /// exception raised while building or sending the request is dropped silently.
        /// </summary>
        private static void SendRaport(object raport)
        {
            const string password = "REPORT_PASSWORD";
            try
            {
                string data = raport as string;
                RestRequestDataPostMPF postData = new RestRequestDataPostMPF(EvvarenServerProperties.RaportUrl);
                postData.AddPostParameter("clientId", EvvarenServerProperties.ClientId.ToString());
                postData.AddPostParameter("raportText", data);
                postData.AddPostParameter("password3391", password);
                RestRequest request = new RestRequest();
                request.SendAsyncRequest(postData, RestRequest.HttpMethod.Post, RequestCompletedEventHandler);
            }
            catch { }
        }

        private static void RequestCompletedEventHandler(String response, WebHeaderCollection headers, HttpStatusCode status)
        {
        }

        private void OnIgnoreClicked(object sender, RoutedEventArgs e)
        {
            GoToMainPage();
        }

        private void OnBackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the default back navigation sends the user forward to the main page
            // instead of back into the page that failed.
            e.Cancel = true;
            GoToMainPage();
        }
    }
}

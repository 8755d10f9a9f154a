/*
 * Sends a scanned document as an email through a two-stage HTTP exchange. Send first posts the
 * client id to the server-check URL. That URL's line-based reply can show messages, update both
 * server URLs or abort. Unless it aborts, the document's pages are then posted to the send URL in
 * batches of up to five, the first batch opening a server session and the last closing it. Each
 * reply starts the next request, so progress is kept in the shared page and retry counters, and
 * the caller learns the outcome only through the completed event and progress through the status
 * event.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using System.IO.IsolatedStorage;
using Rest;

namespace PerfectScan
{
	public class EmailRequest
	{
		public enum EmailRequestStatusEnum {
			Success			= 0,
			ConectivityError	= 1,
			ServerError			= 2,
		}

		public enum RequestTypeEnum {
			EmailImages	= 0,
			EmailPdf	= 1,
		}

		/// <summary>
		/// Retries allowed per batch after the first attempt fails; the check in EmailSendCompleted
		/// lets four retries run, so a batch gets five attempts before an error is reported.
		/// </summary>
		private const int _maxRetries = 3;

		/// <summary>
		/// Prefixes of lines in the server-check reply; a line is matched only when it starts with
		/// one of them.
		/// </summary>
		private const string _messageCommand = "message";
		private const string _abortCommand = "abort";
		private const string _emailServerCheckUrlCommand = "emailservercheckurl";
		private const string _emailSendUrlCommand = "emailsendurl";

		/// <summary>
		/// Server-assigned identifiers read from a reply containing "session info"; every batch
		/// after the first sends them back.
		/// </summary>
		private int? _requestId;
		private string _sessionId;
		private DocumentManager _docManager;
		private PhoneApplicationPage _phonePage;
		private Panel _phonePageLayoutRoot;
	
		private string _recipients;
		private string _sender;
		private string _subject;
		private string _messageText;
		private string _messageHtml;
		private RequestTypeEnum? _requestType;
		private string _format;
		private string _orientation;
		private double? _imageScalingFactor;
		private int? _imageQuality;
		private double? _pageWidth;
		private double? _pageHeight;

			// callback methods for client caller
		public delegate void EmailRequestCompletedEventHandler(EmailRequestStatusEnum status);
		/// <summary>
		/// Raised with the final outcome of a Send; both events are invoked only when a handler is
		/// attached.
		/// </summary>
		public event EmailRequestCompletedEventHandler _emailRequestCompleted;
		public delegate void EmailRequestStatusUpdateEventHandler(string message);
		public event EmailRequestStatusUpdateEventHandler _emailRequestStatusUpdate;


        #region User settable properties

		public DocumentManager DocManager
		{
			get {
				return _docManager;
			}
			set {
				_docManager = value;
			}
		}

		public string Recipients {
			get {
				return _recipients;
			}
			set {
				_recipients = value;
			}
		}

		public string Sender {
			get {
				return _sender;
			}
			set {
				_sender = value;
			}
		}

		public string Subject {
			get {
				return _subject;
			}
			set {
				_subject = value;
			}
		}

		public string MessageText {
			get {
				return _messageText;
			}
			set {
				_messageText = value;
			}
		}

		public string MessageHtml {
			get {
				return _messageHtml;
			}
			set {
				_messageHtml = value;
			}
		}

		/// <summary>
		/// RequestType, ImageScalingFactor, ImageQuality, PageWidth and PageHeight read .Value, so
		/// each throws InvalidOperationException if it was never assigned, and the send step reads
		/// all of them.
		/// </summary>
		public RequestTypeEnum RequestType {
			get {
				return _requestType.Value;
			}
			set {
				_requestType = value;
			}
		}

		public string Format {
			get {
				return _format;
			}
			set {
				_format = value;
			}
		}

		public string Orientation {
			get {
				return _orientation;
			}
			set {
				_orientation = value;
			}
		}

		public double ImageScalingFactor {
			get {
				return _imageScalingFactor.Value;
			}
			set {
				_imageScalingFactor = value;
			}
		}

		public int ImageQuality {
			get {
				return _imageQuality.Value;
			}
			set {
				_imageQuality = value;
			}
		}

		public double PageWidth {
			get {
				return _pageWidth.Value;
			}
			set {
				_pageWidth = value;
			}
		}

		public double PageHeight {
			get {
				return _pageHeight.Value;
			}
			set {
				_pageHeight = value;
			}
		}
        #endregion

        #region RESt Requests

        /// <summary>
        /// Separate RestRequest instances for the server check and for the page batches.
        /// </summary>
        private RestRequest _serverCheckRequest;
		private RestRequest _emaiSendRequest;


		/// <summary>
		/// The page and layout root are used only to host message boxes from the server-check
		/// reply; every setting starts unset.
		/// </summary>
		public EmailRequest(PhoneApplicationPage page, Panel layoutRoot)
		{
			_phonePage = page;
			_phonePageLayoutRoot = layoutRoot;
			_serverCheckRequest = new RestRequest();
			_emaiSendRequest = new RestRequest();
			_docManager = null;

			_recipients = null;
			_sender = null;
			_subject = null;
			_messageText = null;
			_messageHtml = null;
			_requestType = null;
			_format = null;
			_orientation = null;

			_imageScalingFactor = null;
			_imageQuality = null;

			_pageWidth = null;
			_pageHeight = null;

			_emailRequestCompleted = null;
			_emailRequestStatusUpdate = null;
		}

		/// <summary>
		/// Only starts the chain; the result arrives later through the completed event.
		/// </summary>
		public void Send() {
			EmailServerCheckRequest();
		}

        #region Email server request URL

        private void EmailServerCheckRequest() {
			RestRequest.HttpMethod httpMethod = RestRequest.HttpMethod.Post;
			RestRequestDataPostMPF postData = new RestRequestDataPostMPF(
					EvvarenServerProperties.EmailServerCheckUrl
			);
			postData.AddPostParameter("clientId", EvvarenServerProperties.ClientId.ToString());
			_serverCheckRequest.SendAsyncRequest(
				postData,
				httpMethod,
				new RestRequest.RequestCompletedEventHandler(EmailServerCheckCompleted)
				);
		}

		private void EmailServerCheckCompleted(string response, WebHeaderCollection headers, HttpStatusCode status)
		{
			// Any status other than 200 OK counts as a connectivity error and nothing is sent.
			if (status != HttpStatusCode.OK)	// conectivity problem
			{
				if (_emailRequestCompleted != null)
					_emailRequestCompleted(EmailRequestStatusEnum.ConectivityError);
			}
			else
			{
				string[] tokens = response.Split('\n');
				bool emailSend = false;
				foreach(string token in tokens) {
					// The length test needs at least two characters after the prefix: for
					// "message" (7 characters) a line must be 9 or more long, and Substring keeps
					// everything after the prefix.
					if(token.IndexOf(_messageCommand) == 0 && token.Length > (_messageCommand.Length + 1 )) {
						string message = token.Substring(_messageCommand.Length);
						CustomMessageBox messageBox = new CustomMessageBox(
								_phonePage,
								_phonePageLayoutRoot,
								"Attention!",
								message
							);
					} else if(token.IndexOf(_abortCommand) == 0) {
						// An abort line ends the request with Success and no pages are posted; the
						// remaining lines are still processed, so URL updates in the same reply
						// still apply.
						emailSend = true;
					} else if(token.IndexOf(_emailServerCheckUrlCommand) == 0 && token.Length > (_emailServerCheckUrlCommand.Length + 1 )) {
						// Stored in the shared server properties, so the next check uses the new
						// URL.
						EvvarenServerProperties.EmailServerCheckUrl = token.Substring(_emailServerCheckUrlCommand.Length);
					} else if(token.IndexOf(_emailSendUrlCommand) == 0 && token.Length > (_emailSendUrlCommand.Length + 1 )) {
						// Set before EmailSendInit runs, so an updated send URL takes effect for
						// this very request.
						EvvarenServerProperties.EmailRequestUrl = token.Substring(_emailSendUrlCommand.Length);
					}
				}
				if(emailSend) {
					if (_emailRequestCompleted != null)
						_emailRequestCompleted(EmailRequestStatusEnum.Success);
				} else
					EmailSendInit();
			}
		}
        #endregion
        #region Email request
        private int _currentPage;
        private int _firstPageInRequest;

		/// <summary>
		/// Resets the counters for a fresh document upload starting at page 0.
		/// </summary>
		private void EmailSendInit() {
			_currentPage = 0;
			_firstPageInRequest = 0;
			_retryNumber = 0;

			EmailSendRequest();
		}


		private int _retryNumber;

		private void EmailSendRequest() {
			// Remembered so a failed batch can be rebuilt from its first page.
			_firstPageInRequest = _currentPage;

			RestRequest.HttpMethod httpMethod = RestRequest.HttpMethod.Post;
			RestRequestDataPostMPF postData = new RestRequestDataPostMPF(
					EvvarenServerProperties.EmailRequestUrl
			);

            // Only the first batch opens the session and carries the message fields and the
            // document description.
            if (_currentPage == 0)
            {
                postData.AddPostParameter("password3391", "PASSWORD_PLACEHOLDER");
                postData.AddPostParameter("openSession", "y");
                postData.AddPostParameter("clientId", EvvarenServerProperties.ClientId.ToString());
                postData.AddPostParameter("recipients", Recipients);
                postData.AddPostParameter("sender", Sender);
                postData.AddPostParameter("subject", Subject);
                postData.AddPostParameter("messageText", MessageText);
                postData.AddPostParameter("messageHtml", MessageHtml);
                postData.AddPostParameter("documentName", Utils.TransliterateInvalidFileNameCharacters(DocManager.GetDocName()));
                postData.AddPostParameter("pageCount", DocManager.GetPageCount().ToString());
                postData.AddPostParameter("operationType", RequestType2String(RequestType));
                postData.AddPostParameter("pageFormat", Format);
                postData.AddPostParameter("pageOrientation", Orientation);
            }

			if (_currentPage < DocManager.GetPageCount()) {
				postData.AddPostParameter("password3391", "PASSWORD_PLACEHOLDER");
				// Later batches identify the session with ids from an earlier reply; RequestId
				// throws if no reply carried session info.
				if (_currentPage != 0) {
					postData.AddPostParameter("requestId", RequestId.ToString());
					postData.AddPostParameter("sessionId", SessionId);
				}
                // Batches cover at most five pages, with toPage clamped to the last page; with 12
                // pages they are 0-4, 5-9 and 10-11 (zero-based).
                int toPage = _currentPage + 4;
                if (toPage > DocManager.GetPageCount() - 1)
                {
                    toPage = DocManager.GetPageCount() - 1;
                }
				string message;
				if(_retryNumber == 0)
					message = "Sending ";
				else
					message = "Retry(" + _retryNumber.ToString() +") sending ";
				// Shown page numbers are one-based, for example "Retry(2) sending pages 6-10 of
				// 12" or "Sending page 12 of 12".
				if(toPage == _currentPage) {
					message += "page " + (_currentPage + 1).ToString() + " of " + DocManager.GetPageCount().ToString();
				} else {
					message += "pages " + (_currentPage + 1).ToString() + "-" + (toPage + 1).ToString() + " of " + DocManager.GetPageCount().ToString();
				}
				if (_emailRequestStatusUpdate != null)
					_emailRequestStatusUpdate(message);
				// j numbers the parameters within this request, so each batch uses file0 to file4
				// whatever its page numbers are.
				int j = 0;
				while (_currentPage <= toPage) {
					MemoryStream stream = DocManager.GetPageMemoryStream(_currentPage);
					stream.Seek(0, SeekOrigin.Begin);
					Stream recompressedStream = stream;
					// Pages are re-encoded only when scaling or quality differ from 1 and 100;
					// otherwise the stored bytes are sent as they are.
					if (ImageScalingFactor != 1d || ImageQuality != 100)
						Utils.RecompressImage(stream, ImageScalingFactor, ImageQuality, out recompressedStream);
					recompressedStream.Seek(0, SeekOrigin.Begin);
					byte[] bytes = new byte[recompressedStream.Length];
					recompressedStream.Read(bytes, 0, (int)recompressedStream.Length);

					// The width sent keeps the page's aspect ratio at full PageHeight, capped at
					// PageWidth: a 1000x2000 page with PageHeight 842 gives 421, while a 2000x1000
					// page gives 1684, cut to PageWidth if that is smaller.
					double aspect = (double)_docManager.GetPageWidth(_currentPage) / (double)_docManager.GetPageHeight(_currentPage);
					double width = (aspect * this.PageHeight);
					if(width > this.PageWidth)
						width = this.PageWidth;
					postData.AddPostParameter("imageWidth" + j.ToString(), width.ToString());
					postData.AddPostParameter("pageNumber" + j.ToString(), _currentPage.ToString());

					string fileName = Utils.TransliterateInvalidFileNameCharacters(DocManager.GetDocName() + _currentPage.ToString() + @".jpeg");
					postData.AddFile("file" + j.ToString(), fileName, "image/jpeg", bytes);
					// The page counter advances here, so after the loop it points at the first
					// page of the next batch.
					_currentPage++;
					j++;
				}
                // Marks the last batch so the server closes the session.
                if (_currentPage >= DocManager.GetPageCount())
                {
                    postData.AddPostParameter("closeSession", "y");
                }
				_emaiSendRequest.SendAsyncRequest(
					postData,
					httpMethod,
					new RestRequest.RequestCompletedEventHandler(EmailSendCompleted)
					);
			}
		}


		private void EmailSendCompleted(string response, WebHeaderCollection headers, HttpStatusCode status) {
			if ((status != HttpStatusCode.OK) || (!response.Contains("success"))) {
				// With HTTP OK the response is only checked for the word success; one failed
				// request reports one error.
				if(_retryNumber > _maxRetries) {
					// Once retries are used up, the error reported depends on the last reply: a
					// connectivity error for a non-OK status, a server error otherwise.
					if (status != HttpStatusCode.OK)	// conectivity problem
					{
						if (_emailRequestCompleted != null)
							_emailRequestCompleted(EmailRequestStatusEnum.ConectivityError);
					}
					else if(!response.Contains("success")) {
						if (_emailRequestCompleted != null)
							_emailRequestCompleted(EmailRequestStatusEnum.ServerError);
					}
				}
				else {
					_retryNumber++;
					// Rewinding to the batch's first page makes EmailSendRequest rebuild the same
					// batch with a retry message.
					_currentPage = _firstPageInRequest;
					EmailSendRequest();
				}
			}
			else {
				// Each success resets the counter, so the retry limit applies to each batch
				// separately.
				_retryNumber = 0;
				if(response.Contains("session info")) {
					string[] tokens = response.Split('\n');
					// The session reply must have at least four lines; the second is parsed as the
					// request id (Convert.ToInt32 throws on non-numeric text) and the third is
					// taken as the session id.
					if(tokens.Length < 4) {
						if (_emailRequestCompleted != null)
							_emailRequestCompleted(EmailRequestStatusEnum.ServerError);
						return;
					} else {
						RequestId = Convert.ToInt32(tokens[1]);
						SessionId = tokens[2];
					}
				}

				// Pages remain when the last batch did not include the final page; otherwise the
				// upload is complete.
				if(_currentPage < DocManager.GetPageCount()) {
					EmailSendRequest();
				}
				else {
					/* no more pages */
					if (_emailRequestCompleted != null)
						_emailRequestCompleted(EmailRequestStatusEnum.Success);
				}
			}
		}
        #endregion

        #endregion

        #region Private Methods

        /// <summary>
        /// The cast throws InvalidOperationException while no request id has been received.
        /// </summary>
        private int RequestId {
			get {
				return (int)_requestId;
			}
			set {
				_requestId = value;
			}
		}
		
		private string SessionId {
			get {
				return _sessionId;
			}
			set {
				_sessionId = value;
			}
		}
		
		/// <summary>
		/// Any value outside the two defined members maps to "emailPdf".
		/// </summary>
		public string RequestType2String(RequestTypeEnum requestType) {
			switch (requestType)
			{
			case EmailRequest.RequestTypeEnum.EmailImages:
				return "emailImages";
			case EmailRequest.RequestTypeEnum.EmailPdf:
				return "emailPdf";
			default:
				return "emailPdf";
			}
		}

        #endregion
    }
}

/*
 * Backs the main window: it exposes settings, license state, feedback fields and per-project
 * installation status as bindable properties, plus commands that call the licensing server.
 * Settings are copied in at construction, and later edits are written back through ReactOnChange
 * subscriptions. Every assignment of LicenseInfo runs LicenseInfoChanged, which recomputes the
 * visibility flags and the trial message, moves the LicenseKey subscription to the new object, and
 * may start a license refresh or a password fetch. The server calls post form values and decode
 * the ASCII reply. License replies are saved to settings, reloaded through Activation and assigned
 * back to LicenseInfo, which starts that cycle again.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using EnvDTE;
using EvdaTec.Common;
using EvdaTec.VisualStudio.Infrastructure;
using EvdaTec.VisualStudio.Resources;
using Microsoft.VisualStudio.ComponentModelHost;

namespace EvdaTec.VisualStudio.ViewModels
{
	class MainWindowViewModel : INotifyPropertyChanged
	{
		/// <summary>
		/// Holds the LicenseKey subscription on the current LicenseInfo and is swapped on every
		/// LicenseInfo change, so only one object is watched at a time.
		/// </summary>
		private IDisposable _licenseInfoDisposable;
		/// <summary>
		/// _componentModel and _dte are kept only to pass to InstallationHelper in
		/// RefreshInstallationStatus.
		/// </summary>
		private IComponentModel _componentModel;
		private DTE _dte;

		public event PropertyChangedEventHandler PropertyChanged;

		private LicenseInfo _licenseInfo;

		public LicenseInfo LicenseInfo
		{
			get => _licenseInfo;
			set
			{
				// Reassigning the same object, or an Equals-equal one, raises nothing, so
				// LicenseInfoChanged does not rerun.
				if (Equals(_licenseInfo, value)) return;
				_licenseInfo = value;
				OnPropertyChanged("LicenseInfo");
			}
		}

		private Visibility _startTrialVisibility;

		public Visibility StartTrialVisibility
		{
			get => _startTrialVisibility;
			set
			{
				// Every setter returns early on an unchanged value, so PropertyChanged fires only
				// on real changes and the ReactOnChange handlers do not rewrite settings with the
				// same value.
				if (_startTrialVisibility == value) return;
				_startTrialVisibility = value;
				OnPropertyChanged("StartTrialVisibility");
			}
		}

		private Visibility _trialExpiredVisibility;

		public Visibility TrialExpiredVisibility
		{
			get => _trialExpiredVisibility;
			set
			{
				if (_trialExpiredVisibility == value) return;
				_trialExpiredVisibility = value;
				OnPropertyChanged("TrialExpiredVisibility");
			}
		}

		private Visibility _purchaseVisibility;

		public Visibility PurchaseVisibility
		{
			get => _purchaseVisibility;
			set
			{
				if (_purchaseVisibility == value) return;
				_purchaseVisibility = value;
				OnPropertyChanged("PurchaseVisibility");
			}
		}

		private Visibility _thankYouForPurchasingVisibility;

		public Visibility ThankYouForPurchasingVisibility
		{
			get => _thankYouForPurchasingVisibility;
			set
			{
				if (_thankYouForPurchasingVisibility == value) return;
				_thankYouForPurchasingVisibility = value;
				OnPropertyChanged("ThankYouForPurchasingVisibility");
			}
		}

		private string _subscriptionEmail;

		public string SubscriptionEmail
		{
			get => _subscriptionEmail;
			set
			{
				// Strings compare ordinally, so a change in letter case alone counts as a change
				// and raises the event.
				if (string.Equals(_subscriptionEmail, value, StringComparison.Ordinal)) return;
				_subscriptionEmail = value;
				OnPropertyChanged("SubscriptionEmail");
			}
		}

		private string _subscriptionPassword;

		public string SubscriptionPassword
		{
			get { return _subscriptionPassword; }
			set
			{
				if (string.Equals(_subscriptionPassword, value, StringComparison.Ordinal)) return;
				_subscriptionPassword = value;
				OnPropertyChanged("SubscriptionPassword");
			}
		}

		private bool _isLiveUpdateEnabled;

		public bool IsLiveUpdateEnabled
		{
			get => _isLiveUpdateEnabled;
			set
			{
				if (_isLiveUpdateEnabled == value) return;
				_isLiveUpdateEnabled = value;
				OnPropertyChanged("IsLiveUpdateEnabled");
			}
		}

		private int _liveUpdatesLeft;

		public int LiveUpdatesLeft
		{
			get => _liveUpdatesLeft;
			set
			{
				if (_liveUpdatesLeft == value) return;
				_liveUpdatesLeft = value;
				OnPropertyChanged("LiveUpdatesLeft");
			}
		}

		private bool? _dontShowOnStartup;

		public bool? DontShowOnStartup
		{
			get => _dontShowOnStartup;
			set
			{
				// Nullable comparison: null equals null, and null differs from both true and
				// false.
				if (_dontShowOnStartup == value) return;
				_dontShowOnStartup = value;
				OnPropertyChanged("DontShowOnStartup");
			}
		}

		private bool? _updateWithoutDebugging;

		public bool? UpdateWithoutDebugging
		{
			get => _updateWithoutDebugging;
			set
			{
				if (_updateWithoutDebugging == value) return;
				_updateWithoutDebugging = value;
				OnPropertyChanged("UpdateWithoutDebugging");
			}
		}

		private bool? _enable20BetaSupport;

		public bool? Enable20BetaSupport
		{
			get => _enable20BetaSupport;
			set
			{
				if (_enable20BetaSupport == value) return;
				_enable20BetaSupport = value;
				OnPropertyChanged("Enable20BetaSupport");
			}
		}

		private string _feedbackMessage;

		public string FeedbackMessage
		{
			get => _feedbackMessage;
			set
			{
				if (string.Equals(_feedbackMessage, value, StringComparison.Ordinal)) return;
				_feedbackMessage = value;
				OnPropertyChanged("FeedbackMessage");
			}
		}

		private string _feedbackEmail;

		public string FeedbackEmail
		{
			get => _feedbackEmail;
			set
			{
				if (string.Equals(_feedbackEmail, value, StringComparison.Ordinal)) return;
				_feedbackEmail = value;
				OnPropertyChanged("FeedbackEmail");
			}
		}

		private string _trialLeftMessage;

		public string TrialLeftMessage
		{
			get => _trialLeftMessage;
			set
			{
				if (string.Equals(_trialLeftMessage, value, StringComparison.Ordinal)) return;
				_trialLeftMessage = value;
				OnPropertyChanged("TrialLeftMessage");
			}
		}

		private string _installationResult;

		public string InstallationResult
		{
			get => _installationResult;
			set
			{
				if (string.Equals(_installationResult, value, StringComparison.Ordinal))
					return;
				_installationResult = value;
				OnPropertyChanged("InstallationResult");
			}
		}

		public ICommand PostFeedback
		{
			get;
		}

		public ICommand StartTrial
		{
			get;
		}

		public ICommand SaveLicenseKey
		{
			get;
		}

		public ICommand RefreshSubscriptionEmail
		{
			get;
		}

		private bool _isLicenseValid;

		public bool IsLicenseValid
		{
			get { return _isLicenseValid; }
			set
			{
				if (_isLicenseValid == value) return;
				_isLicenseValid = value;
				OnPropertyChanged("IsLicenseValid");
			}
		}

		private bool _triedRefreshingLicense;

		public bool TriedRefreshingLicense
		{
			get { return _triedRefreshingLicense; }
			// Set only from the refresh continuation in LicenseInfoChanged, where it limits the
			// automatic refresh to one attempt.
			private set
			{
				if (_triedRefreshingLicense == value) return;
				_triedRefreshingLicense = value;
				OnPropertyChanged("TriedRefreshingLicense");
			}
		}

		/// <summary>
		/// Get-only, so bindings always see the same collection instance, and its contents change
		/// through the collection's own notifications.
		/// </summary>
		public ObservableCollection<InstallationStatus> Projects { get; } =
			new ObservableCollection<InstallationStatus>();

		public MainWindowViewModel(IComponentModel componentModel, DTE dte)
		{
			_componentModel = componentModel;
			_dte = dte;

			StartTrial = new TaskCommand(StartTrialImpl);
			PostFeedback = new TaskCommand(PostFeedbackImpl);
			SaveLicenseKey = new ActionCommand(SaveLicenseKeyImpl);
			RefreshSubscriptionEmail = new TaskCommand(RefreshSubscriptionEmailImpl);

			// These values are loaded from EvdaTecSettings before the ReactOnChange handlers below
			// are registered, so the initial load is not written straight back.
			LiveUpdatesLeft = EvdaTecSettings.LiveUpdatesLeft;
			SubscriptionEmail = EvdaTecSettings.SubscriberEmail;
			SubscriptionPassword = EvdaTecSettings.SubscriptionPassword;
			DontShowOnStartup = EvdaTecSettings.DontShowWindowOnStartup;
			UpdateWithoutDebugging = EvdaTecSettings.UpdateWithoutDebugging;
			Enable20BetaSupport = EvdaTecSettings.Enable20BetaSupport;
			IsLiveUpdateEnabled = true;

			// LicenseInfo is not assigned here, so LicenseInfoChanged first runs when some code
			// assigns LicenseInfo.
			this.ReactOnChange(x => x.LicenseInfo, LicenseInfoChanged);

			// Write-back handlers persist each new value to EvdaTecSettings. Their IDisposables
			// are discarded, so the subscriptions stay for the view model's lifetime.
			this.ReactOnChange(x => x.LiveUpdatesLeft, () => EvdaTecSettings.LiveUpdatesLeft = LiveUpdatesLeft);
			this.ReactOnChange(x => x.DontShowOnStartup,
				() => EvdaTecSettings.DontShowWindowOnStartup = DontShowOnStartup.Value);
			this.ReactOnChange(x => x.UpdateWithoutDebugging,
				() => EvdaTecSettings.UpdateWithoutDebugging = UpdateWithoutDebugging.Value);
			this.ReactOnChange(x => x.Enable20BetaSupport,
				() => EvdaTecSettings.Enable20BetaSupport = Enable20BetaSupport.Value);
		}

		/// <summary>
		/// Passes this view model to InstallationHelper.GetProjectStatuses, then reads Projects:
		/// the success text is shown if at least one project reports HasLiveXamlAndFormsAndXaml,
		/// and the not-enabled text otherwise.
		/// </summary>
		public void RefreshInstallationStatus()
		{
			InstallationHelper.GetProjectStatuses(_componentModel, _dte, this);
			if (Projects.Any(p => p.StatusType == InstallationStatusType.HasLiveXamlAndFormsAndXaml))
			{
				InstallationResult = "You can now run your application and edit XAML files while debugging!";
			}

			else
			{
				InstallationResult = "LiveXAML is not enabled for any projects.";
			}
		}

		/// <summary>
		/// Runs after every LicenseInfo change and derives all license-dependent UI state from the
		/// new object. It expects LicenseInfo to be non-null, because each step reads its members.
		/// </summary>
		void LicenseInfoChanged()
		{
			// Drops the subscription on the previous LicenseInfo before watching the new one;
			// without this, edits to an old object would still rebuild LicenseInfo.
			_licenseInfoDisposable?.Dispose();
			_licenseInfoDisposable = LicenseInfo.ReactOnChange(x => x.LicenseKey, LicenseKeyChanged);

			// A valid, non-trial license shows the thank-you panel. A trial license, an invalid
			// license or both show the purchase panel instead.
			if (LicenseInfo.IsValid && !LicenseInfo.IsTrial)
			{
				PurchaseVisibility = Visibility.Collapsed;
				ThankYouForPurchasingVisibility = Visibility.Visible;
			}
			else
			{
				PurchaseVisibility = Visibility.Visible;
				ThankYouForPurchasingVisibility = Visibility.Collapsed;
			}

			// Start trial is offered only while the license key is null, empty or whitespace.
			if (string.IsNullOrWhiteSpace(LicenseInfo.LicenseKey))
			{
				StartTrialVisibility = Visibility.Visible;
			}
			else
			{
				StartTrialVisibility = Visibility.Collapsed;
			}

			// An expired trial means the trial flag is set but the license is no longer valid.
			if (LicenseInfo.IsTrial && !LicenseInfo.IsValid)
			{
				TrialExpiredVisibility = Visibility.Visible;
			}
			else
			{
				TrialExpiredVisibility = Visibility.Collapsed;
			}

			// The int cast truncates toward zero: ValidUntil 2.9 days ahead gives "2 " followed by
			// the translated suffix, and less than one day gives "0 ".
			if (LicenseInfo.IsTrial && LicenseInfo.IsValid)
				TrialLeftMessage = (int)(LicenseInfo.ValidUntil - DateTime.Now).TotalDays + " " +
					Translations.TrialDaysLeft;
			else
				TrialLeftMessage = "";

			// With an invalid license and a stored email, one automatic refresh is attempted.
			// TriedRefreshingLicense is set only when that task finishes, and from then on it
			// blocks further attempts.
			if (!LicenseInfo.IsValid && !string.IsNullOrWhiteSpace(SubscriptionEmail))
			{
				if (!TriedRefreshingLicense)
				{
					// Null stands in for the command parameter, which the method ignores.
					RefreshSubscriptionEmailImpl(null)
						.ContinueWith(t =>
						{
							TriedRefreshingLicense = true;
							if (t.Exception != null)
								MessageBox.Show("Failed to refresh subscription: " + t.Exception.Message);
						});
				}
			}

			IsLicenseValid = LicenseInfo.IsValid;

			// Fetches the password when an email exists but no password is stored.
			// LoadSubscriptionPassword is not awaited, so this method returns before the reply
			// arrives.
			if (!string.IsNullOrWhiteSpace(SubscriptionEmail) && string.IsNullOrWhiteSpace(SubscriptionPassword))
			{
				LoadSubscriptionPassword();
			}
		}

		/// <summary>
		/// Runs when the key on the current LicenseInfo is edited. It builds a fresh LicenseInfo
		/// from that key and a newly obtained access key; assigning it reruns LicenseInfoChanged,
		/// which moves the subscription to the new object.
		/// </summary>
		private void LicenseKeyChanged()
		{
			LicenseInfo = new LicenseInfo(LicenseInfo.LicenseKey, Activation.GetAccessKey(false));
		}

		/// <summary>
		/// Sends the subscription credentials to the licensing server and installs the returned
		/// license key; the command parameter is ignored.
		/// </summary>
		async Task RefreshSubscriptionEmailImpl(object obj)
		{
			try
			{
				EvdaTecSettings.UpdateLastUsage();

				// The email is trimmed before it is saved and sent, but the SubscriptionEmail
				// property keeps its untrimmed text.
				EvdaTecSettings.SubscriberEmail = SubscriptionEmail.Trim();

				if (!string.IsNullOrEmpty(SubscriptionEmail))
				{
					using (var client = new WebClient())
					{
						NameValueCollection values;
						// The password is posted only when one is present; otherwise only the
						// email and the access key are sent.
						if (!string.IsNullOrWhiteSpace(SubscriptionPassword))
						{
							values = new NameValueCollection
							{
								["subscriptionEmail"] = EvdaTecSettings.SubscriberEmail,
								["accessKey"] = LicenseInfo.AccessKey,
								["password"] = SubscriptionPassword
							};
						}
						else 
						{
							values = new NameValueCollection
							{
								["subscriptionEmail"] = EvdaTecSettings.SubscriberEmail,
								["accessKey"] = LicenseInfo.AccessKey
							};
						}
					
						// Posts the form to LicensingServer + "/getlicense" and takes the whole
						// response body, decoded as ASCII, as the license key.
						var response = await client.UploadValuesTaskAsync(EvdaTecSettings.LicensingServer + "/getlicense", values);
						var licenseKey = Encoding.ASCII.GetString(response);
						// The key is stored in settings, Activation then reloads, and the reloaded
						// info replaces LicenseInfo, which reruns LicenseInfoChanged and updates
						// every panel.
						EvdaTecSettings.LicenseKey = licenseKey;
						Activation.LoadLicenseInfo();
						LicenseInfo = Activation.GetLicenseInfo();
					}
				}
			}
			catch (WebException ex)
			{
				// An HTTP error reply shows its status description. A failure with no response,
				// such as a timeout or a name-resolution failure, shows the WebExceptionStatus
				// name instead.
				var response = ex.Response as HttpWebResponse;
				if (response != null)
					MessageBox.Show("Couldn't refresh the license" + Environment.NewLine + response.StatusDescription);
				else
					MessageBox.Show("Couldn't refresh the license" + Environment.NewLine + "Status: " + ex.Status.ToString());
			}
			catch
			{
				// Any other exception ends here with a generic connection message.
				MessageBox.Show("Unable to connect to the trial server, please try again later or contact us at info@vendor.example", "Connection error");
			}
		}

		/// <summary>
		/// Asks /getpassword for the subscription password and stores it both in settings and in
		/// SubscriptionPassword. Any failure, web or otherwise, is swallowed without a message.
		/// </summary>
		async Task LoadSubscriptionPassword()
		{
			try
			{
				if (!string.IsNullOrEmpty(SubscriptionEmail))
				{
					using (var client = new WebClient())
					{
						var values = new NameValueCollection
						{
							["subscriptionEmail"] = SubscriptionEmail,
							["accessKey"] = LicenseInfo.AccessKey
						};

						var response = await client.UploadValuesTaskAsync(EvdaTecSettings.LicensingServer + "/getpassword", values);
						var password = Encoding.ASCII.GetString(response);
						EvdaTecSettings.SubscriptionPassword = password;
						SubscriptionPassword = password;
					}
				}
			}
			catch (WebException)
			{
			}
			catch
			{
			}
		}

		/// <summary>
		/// Persists the key from the current LicenseInfo and hands the object to
		/// Activation.UpdateLicense; does nothing while LicenseInfo is null.
		/// </summary>
		private void SaveLicenseKeyImpl(object obj)
		{
			if (LicenseInfo != null)
			{
				EvdaTecSettings.LicenseKey = LicenseInfo.LicenseKey;
				Activation.UpdateLicense(LicenseInfo);
			}
		}

		/// <summary>
		/// Requires both feedback fields to be non-blank, then posts them to /postfeedback.
		/// </summary>
		async Task PostFeedbackImpl(object arg)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(FeedbackMessage) ||
				    string.IsNullOrWhiteSpace(FeedbackEmail))
				{
					MessageBox.Show("Please provide both message and the email address");
					return;
				}

				using (var client = new WebClient())
				{
					// The message and the email travel as one "message" field, separated by a
					// newline.
					var values = new NameValueCollection
					{
						["message"] = FeedbackMessage + Environment.NewLine + FeedbackEmail
					};

					await client.UploadValuesTaskAsync(EvdaTecSettings.LicensingServer + "/postfeedback", values);

					MessageBox.Show("Your feedback has been submitted. Thanks!");
					// The fields are cleared only after a successful post, so a failed submission
					// keeps the user's text.
					FeedbackMessage = "";
					FeedbackEmail = "";
				}
			}
			catch (WebException ex)
			{
				var response = ex.Response as HttpWebResponse;
				// Without an HTTP response, response is null and the text ends right after the
				// colon.
				MessageBox.Show("Failed to submit message: " + response?.StatusDescription, "Error");
			}
			catch
			{
				MessageBox.Show(
					"Unable to connect to the feedback server, please try again later or contact us at info@vendor.example",
					"Connection error");
			}
		}

		/// <summary>
		/// Requests a trial license for the current access key at /trial and installs it only if
		/// the returned key parses.
		/// </summary>
		async Task StartTrialImpl(object parameter)
		{
			try
			{
				using (var client = new WebClient())
				{
					var values = new NameValueCollection
					{
						["accessKey"] = LicenseInfo.AccessKey
					};
					var response = await client.UploadValuesTaskAsync(EvdaTecSettings.LicensingServer + "/trial", values);
					var licenseKey = Encoding.ASCII.GetString(response);
					// The reply is checked by building a LicenseInfo from it. A malformed key
					// throws a plain Exception, which the general catch below reports as a
					// connection error, leaving the saved key unchanged.
					var newInfo = new LicenseInfo(licenseKey, LicenseInfo.AccessKey);
					if (newInfo.IsMalformed) throw new Exception("Invalid LicenseKey");

					EvdaTecSettings.LicenseKey = licenseKey;
					Activation.LoadLicenseInfo();
					LicenseInfo = Activation.GetLicenseInfo();
				}
			}
			catch (WebException ex)
			{
				var response = ex.Response as HttpWebResponse;
				MessageBox.Show("Failed to start trial: " + response?.StatusDescription, "Error");
			}
			catch
			{
				MessageBox.Show("Unable to connect to the trial server, please try again later or contact us at info@vendor.example", "Connection error");
			}
		}

		/// <summary>
		/// Setters pass property names as literal strings, which must match exactly, because
		/// ReactOnChange compares PropertyName with the property's Name.
		/// </summary>
		public virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}

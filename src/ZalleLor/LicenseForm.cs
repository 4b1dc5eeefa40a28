/*
 * Shows the current license and keeps it in step with a web license service. A one-second timer
 * calls BindLicenseControls, which sets the buttons, steers the embedded browser, starts
 * background threads that reload the license and the combo list, and acts on the license picked in
 * the combo by attaching it or creating a trial. The shared fields m_license, m_licenseContent,
 * m_LicensesListOwner and the m_Updating flags link the timer, the worker threads and the button
 * handlers. After a period with no user activity the form presses Start itself. The static
 * StartRender and Instance give callers the result after the form closes.
 */
#define multithread
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.InteropServices;
using QuaviBex.Encryption;
using System.IO;
using QuaviBex;
using System.Collections.ObjectModel;
using System.Threading;
using ZalleLor.Properties;

namespace ZalleLor
{
	public partial class LicenseForm : Form
	{
		[DllImport("User32", EntryPoint = "SetParent", ExactSpelling = true, CharSet = CharSet.Auto)]
		internal static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndParent);

		/// <summary>
		/// Service client built on first use and shared by every instance. The constructor
		/// overwrites it with its argument, so passing null makes the getter build a fresh client
		/// from the OEM settings.
		/// </summary>
		static stLicensesServiceClient _service = null;
		static stLicensesServiceClient web_service
		{
			get {
				// If CurrentOEMInfo is null and no client was supplied, the getter returns null.
				if (_service == null && OemConfig.CurrentOEMInfo != null)
				{
					// The machine serials are joined into one string with "|" between them.
					_service = new stLicensesServiceClient(OemConfig.CurrentOEMInfo.LicenseServiceAddress,
						OemConfig.CurrentOEMInfo.WebsitePrefix,
						string.Join("|", OemConfig.MachineSerials()),
						OemConfig.CurrentOEMInfo.SoftwareProductName);
				}
				return _service;
			}
		}
		stProductLicense m_licenseContent;
		/// <summary>
		/// The license, encrypted against the machine serials. Null means the license must be
		/// fetched again: the background refresh, CreateTrial and AttachLicense refetch it, and
		/// buttonStartRender_Click replaces it with a demo.
		/// </summary>
		TripleEncryptedBuffer<stProductLicense> m_license = new TripleEncryptedBuffer<stProductLicense>();
		/// <summary>
		/// Backs the combo through a BindingSource and is rebuilt in full by checkUpdateCombo.
		/// </summary>
		ObservableCollection<QuaviBex.ProductLicenseSelection> m_ComboboxProducts = new ObservableCollection<ProductLicenseSelection>();
		/// <summary>
		/// Entry with an empty GUID. BindLicenseControls skips any pending selection with this
		/// template name, so choosing it never attaches anything.
		/// </summary>
		ProductLicenseSelection m_DemoLicenseSelection = new ProductLicenseSelection()
		{
			LicenseGUID = Guid.Empty,
			LicenseTemplateID = Guid.Empty,
			LicenseTemplateName = "Demo License"
		};
		/// <summary>
		/// Placeholder trial with an empty GUID. It is added only when no list entry ends with
		/// "Trial License". Because its GUID is empty, selecting it leads to CreateTrial rather
		/// than AttachLicense.
		/// </summary>
		ProductLicenseSelection m_FakeTrialSelection = new ProductLicenseSelection()
		{
			LicenseGUID = Guid.Empty,
			LicenseTemplateID = Guid.Empty,
			LicenseTemplateName = OemConfig.CurrentOEMInfo.SoftwareProductName + " Trial License"
		};
		/// <summary>
		/// Two selections are equal when both GUID and name match, and the hash uses only the GUID.
		/// The Demo and placeholder trial entries share a bucket but differ by name, so Distinct
		/// keeps both. A free license equal to the current one in GUID and name collapses into the
		/// first copy.
		/// </summary>
		private class LicensesComparer : IEqualityComparer<ProductLicenseSelection>
		{
			public bool Equals(ProductLicenseSelection x, ProductLicenseSelection y)
			{
				return x.LicenseGUID.Equals(y.LicenseGUID) && x.LicenseTemplateName == y.LicenseTemplateName;
			}

			public int GetHashCode(ProductLicenseSelection obj)
			{
				return obj.LicenseGUID.GetHashCode();
			}
		}
		/// <summary>
		/// Username the combo list was last loaded for. checkUpdateCombo reloads the list whenever
		/// this differs from web_service.Username, so setting it to "" forces a reload for any
		/// non-empty username.
		/// </summary>
		string m_LicensesListOwner = null;
		private static LicenseForm s_instance;
		/// <summary>
		/// Set by the combo's SelectedIndexChanged and acted on during the next timer tick.
		/// </summary>
		ProductLicenseSelection m_nextSelection;
		/// <summary>
		/// True while the combo list is being rebuilt or its selection synced. It blocks re-entry
		/// and keeps the combo disabled.
		/// </summary>
		bool m_UpdatingLicenseCombo = false;
		/// <summary>
		/// True while a license refresh thread is running, so only one runs at a time.
		/// </summary>
		bool m_UpdatingLicense = false;
		/// <summary>
		/// Static so the choice can still be read after the form has closed.
		/// </summary>
		static bool m_StartRender = false;
		const int WM_MOUSEMOVE = 0x0200;
		const int WM_PAINT = 0x000F;
		const int WM_CLOSE = 0x0010;
		/// <summary>
		/// The countdown starts after 20 idle seconds and Start is pressed once it has passed 10
		/// more. The first tick after 30 idle seconds (extra = 11) triggers it.
		/// </summary>
		const int autocloseSeconds = 20;
		const int autocloseExtratimeSeconds = 10;
		/// <summary>
		/// Starts at DateTime.MinValue, so the first status check runs at once.
		/// </summary>
		DateTime m_lastStatusCheck;
		private DateTime m_LastMouseMoveTime = DateTime.Now;
		/// <summary>
		/// Large countdown overlay, placed on the central panel only while a countdown is running.
		/// </summary>
		Label m_autoCloseLabel = new Label()
		{
			Dock = DockStyle.None,
			BackColor = System.Drawing.Color.LightGray,
			ForeColor = System.Drawing.Color.Gray,
			Font = new System.Drawing.Font("Arial", 72F),
			TextAlign = System.Drawing.ContentAlignment.MiddleCenter
		};

		public static LicenseForm Instance
		{
			get {
				return s_instance;
			}
		}

		public static bool StartRender
		{
			get {
				return m_StartRender;
			}
		}

		/// <summary>
		/// The base handler runs first. Every message except WM_PAINT and WM_CLOSE, not only mouse
		/// moves, then counts as activity and resets the idle clock.
		/// </summary>
		protected override void WndProc(ref Message m)
		{
			base.WndProc(ref m);

			if (m.Msg != WM_PAINT && m.Msg != WM_CLOSE)
			{
				m_LastMouseMoveTime = DateTime.Now;
			}
		}
		/// <summary>
		/// InitializeComponent must run before any control is touched. A null license becomes an
		/// empty demo. The height is 296 plus the splash image height, so a 300 px image gives 596.
		/// </summary>
		public LicenseForm(stLicensesServiceClient service = null, stProductLicense license = null)
		{
			InitializeComponent();
			s_instance = this;
			_service = service;
			this.panel1.BackgroundImage = OemConfig.CurrentOEMInfo.SplashScreenBG;
			this.labelErrorText.Text = "";
			Height = 296 + OemConfig.CurrentOEMInfo.SplashScreenBG.Height;
			StartPosition = FormStartPosition.CenterScreen;
			this.Icon = OemConfig.CurrentOEMInfo.Icon;
			if (license == null)
				license = stProductLicense.EmptyDemo(stRenderLicenseTemplate.DemoTemplate);
			// The encrypted buffer and the plain license copy are kept side by side from here on.
			m_license.SetLicense(OemConfig.MachineSerials(), license);
			m_licenseContent = license;
			this.labelProductName.Text = this.labelProductName.Text.Replace("#Product Name#", m_licenseContent == null ? "" : OemConfig.CurrentOEMInfo.DisplayedProductName);
			// ValueMember is LicenseGUID, so setting SelectedValue to a Guid selects the matching
			// entry, and Guid.Empty selects the Demo entry.
			comboBoxLicenseType.DataSource = new BindingSource() { DataSource = m_ComboboxProducts };
			comboBoxLicenseType.ValueMember = "LicenseGUID";
			comboBoxLicenseType.DisplayMember = "LicenseTemplateName";
			// Starts the one-second ticks that drive all binding and auto-close.
			timer1.Enabled = true;
		}
		public Panel CentralPanel {
			get {
				return panel1;
			}
		}
		/// <summary>
		/// Exceptions are caught here so a failing tick leaves the timer running. Auto-close counts
		/// only while Start is enabled and no voucher dialog is open.
		/// </summary>
		private void timer1_Tick(object sender, EventArgs e)
		{
			try
			{
				BindLicenseControls();
				// close the form after set seconds
				var secondsFromLastMove = (int)(DateTime.Now - m_LastMouseMoveTime).TotalSeconds;
				if (buttonStart.Enabled && secondsFromLastMove > autocloseSeconds && !m_addingVoucher)
				{
					var extraSecondsFromLastMove = secondsFromLastMove - autocloseSeconds;
					if (extraSecondsFromLastMove > autocloseExtratimeSeconds)
						buttonStartRender_Click(null, null);
					else
					{
						// Example: 25 idle seconds give an extra of 5, so the label shows "5".
						m_autoCloseLabel.Text = (autocloseExtratimeSeconds - extraSecondsFromLastMove).ToString();
						if (m_autoCloseLabel.Parent == null)
						{
							m_autoCloseLabel.BackColor = BackColor;
							m_autoCloseLabel.Location = new System.Drawing.Point(0, 0);
							m_autoCloseLabel.Width = CentralPanel.Width;
							// 72 pt times 1.5 gives a height of 108.
							m_autoCloseLabel.Height = (int)(m_autoCloseLabel.Font.Size * 1.5);
							m_autoCloseLabel.Parent = CentralPanel;
							m_autoCloseLabel.BringToFront();
						}
					}
				}
				else
				{
					// Removing the parent hides the overlay once activity resumes or Start becomes
					// disabled.
					m_autoCloseLabel.Parent = null;
				}
			}
			catch (Exception) {; };
		}

		private void BindLicenseControls()
		{
			// isBanned tests the Suspended bit and validLicense tests the Ok bit. A status with
			// both bits set counts as banned, not valid. A null license counts as demo.
			bool isDemo = m_licenseContent == null || m_licenseContent.LicenseTemplate.HasFlag("IsDemo");
			bool isBanned = m_licenseContent != null && !isDemo && (m_licenseContent.LicenseStatus & stProductLicense.LicenseState.Suspended) == stProductLicense.LicenseState.Suspended;
			bool validLicense = m_licenseContent != null && !isDemo && !isBanned && (m_licenseContent.LicenseStatus & stProductLicense.LicenseState.Ok) == stProductLicense.LicenseState.Ok;
			bool loggedIn = web_service.IsLoggedIn(false);
			bool serverOk = web_service.IsServerReacheable(false);
			textBoxExpiresOn.Text = isDemo ? "Demo" : m_licenseContent.ExpirationDate.ToString();
			textBoxLicenseTo.Text = isDemo ? "Demo" : m_licenseContent.UserName.ToString();
			textBoxProductName.Text = OemConfig.CurrentOEMInfo.DisplayedProductName + " (" + (m_licenseContent == null ? "" : m_licenseContent.LicenseTemplate.LicenseTemplateName) + ")";
			textBoxExpiresOn.ReadOnly = true;
			textBoxLicenseTo.ReadOnly = true;
			textBoxProductName.ReadOnly = true;
			buttonLogOut.Enabled = loggedIn;
			// Start also works offline: it is enabled whenever the server cannot be reached.
			buttonStart.Enabled = loggedIn || !serverOk;
			buttonDetach.Enabled = loggedIn && (validLicense || isBanned);
			buttonAddVoucher.Enabled = loggedIn;
			buttonUpdateLicense.Enabled = (loggedIn && validLicense && m_licenseContent != null);
			buttonUpdateLicense.Visible = buttonUpdateLicense.Enabled;
			buttonShowLicensesPage.Enabled = loggedIn;
			// The combo can be used only when logged in with no active or suspended license and no
			// list update running.
			comboBoxLicenseType.Enabled = loggedIn && !(validLicense || isBanned) && !m_UpdatingLicenseCombo;
			// Runs only while the error label is empty, because checkActiveAndLastError returns
			// early otherwise.
			if (m_licenseContent != null && comboBoxLicenseType.Enabled && string.IsNullOrEmpty(labelErrorText.Text))
				checkActiveAndLastError();
			if (!string.IsNullOrEmpty(labelErrorText.Text))
				labelErrorText.BringToFront();
			else
				labelErrorText.SendToBack();
			BindingSource combobindSource = comboBoxLicenseType.DataSource as BindingSource;
			var carouselUrl = OemConfig.CurrentOEMInfo.LicenseServiceAddress + "/" + OemConfig.CurrentOEMInfo.WebsitePrefix;
			// Stays empty until the browser finishes loading, and every navigation below is
			// skipped while it is empty.
			var loadedUrl = web_service.ClientBrowserUI.ReadyState == WebBrowserReadyState.Complete ?
				web_service.ClientBrowserUI.Url.ToString() : "";
			if (!loggedIn && serverOk)
				m_StartRender = false;
			if (!serverOk)
			{
				// The offline page is written to the temp folder once from resources and turned
				// into a file URL with forward slashes.
				string loadPage = Path.GetTempPath() + OemConfig.CurrentOEMInfo.SoftwareProductName + "_def_web_content.htm";
				if (!File.Exists(loadPage))
				{
					File.WriteAllText(loadPage, Properties.Resources.DefaultWebContent);
				}
				loadPage = "file:///" + loadPage.Replace("\\", "/");
				if (loadedUrl != "" && loadedUrl != loadPage)
					web_service.ClientBrowserUI.Navigate(loadPage);
			}
			else if (loggedIn && loadedUrl != "" && loadedUrl != carouselUrl + "/Home/Carousel")
				web_service.ClientBrowserUI.Navigate(carouselUrl + "/Home/Carousel");
			else if (!loggedIn && loadedUrl != "" && !loadedUrl.StartsWith(carouselUrl + "/Account/Login", StringComparison.InvariantCultureIgnoreCase) &&
				loadedUrl != carouselUrl + "/Account/Register" &&
				loadedUrl != carouselUrl + "/Account/ForgotPassword" &&
				loadedUrl != carouselUrl + "/Home/ConfirmEmailNeeded"
				)
				web_service.ClientBrowserUI.Navigate(carouselUrl + "/Account/Login");

			// Any page but the carousel, or an open licenses window, counts as activity, so the
			// countdown runs only while the carousel is shown.
			if (loadedUrl != carouselUrl + "/Home/Carousel" || m_showingProfilePage)
			{
				m_LastMouseMoveTime = DateTime.Now;
			}

			// The worker checks the license state at most once every 5 seconds. A changed state
			// clears m_license, which forces a full refetch. A change of user clears the list
			// owner so the combo reloads. The worker writes fields that the timer reads.
			if (loggedIn && !m_UpdatingLicense)
			{
				m_UpdatingLicense = true;
				Thread t = new Thread(() =>
				{
					if (m_licenseContent != null)
					{
						if ((DateTime.Now - m_lastStatusCheck).TotalSeconds > 5)
						{
							m_lastStatusCheck = DateTime.Now;
							var currentStatus = web_service.GetLicenseState(m_licenseContent);
							if (m_licenseContent.LicenseStatus != currentStatus)
								m_license = null;
						}
					}
					if (m_license == null)
					{
						m_license = web_service.GetApplicationLicense();
					}
					// if logged in update license content to get latest status
					if (m_license != null && m_license.buffers.Count > 0)
					{
						m_licenseContent = m_license.GetLicense(OemConfig.MachineSerials());
						if (!string.IsNullOrEmpty(m_LicensesListOwner) && m_LicensesListOwner != web_service.Username)
							m_LicensesListOwner = "";
					}
					m_UpdatingLicense = false;
				});
				t.Start();
			}
			// checkUpdateCombo also compares the list owner itself, so while logged in this does
			// not reload on every tick.
			if (loggedIn || comboBoxLicenseType.Items.Count == 0)
			{
				checkUpdateCombo();
			}
			// Skipped while the dropdown is open, so the selection does not change under the user.
			if (!m_UpdatingLicenseCombo && !comboBoxLicenseType.DroppedDown)
			{
				m_UpdatingLicenseCombo = true;
				if (combobindSource.IsBindingSuspended)
					combobindSource.ResumeBinding();
				// While the combo is disabled, its selection is forced to match the current
				// license, with Guid.Empty for a demo. If that license's name is missing from the
				// list, the owner is cleared so the list reloads.
				if (!comboBoxLicenseType.Enabled)
				{
					var selectedLic = comboBoxLicenseType.SelectedItem as ProductLicenseSelection;
					Guid selectedLicenseGUID = selectedLic == null ? Guid.Empty : selectedLic.LicenseGUID;
					Guid expectedLicenseGUID = (m_licenseContent == null || m_licenseContent.LicenseTemplate.HasFlag("IsDemo"))
						? Guid.Empty : m_licenseContent.LicenseGUID;
					if (selectedLicenseGUID != expectedLicenseGUID)
					{
						comboBoxLicenseType.SelectedValue = expectedLicenseGUID;
						if (m_licenseContent != null && !string.IsNullOrEmpty(m_LicensesListOwner) && comboBoxLicenseType.FindString(m_licenseContent.LicenseTemplate.LicenseTemplateName) == -1)
						{
							m_LicensesListOwner = "";
						}
					}
				}
				try
				{
					// A real GUID that differs from the current license is attached. The
					// placeholder trial has Guid.Empty, so it fails the first test and creates a
					// trial, unless the current license is already a trial or the last error was
					// "Invalid Product Name!".
					if (loggedIn && m_nextSelection != null && m_nextSelection.LicenseTemplateName != m_DemoLicenseSelection.LicenseTemplateName)
					{
						if ((m_licenseContent == null || m_licenseContent.LicenseTemplate.HasFlag("IsDemo") ||
							m_nextSelection.LicenseGUID != m_licenseContent.LicenseGUID)
							&& m_nextSelection.LicenseGUID != Guid.Empty && (serverOk && loggedIn))
							AttachLicense(m_nextSelection.LicenseGUID);
						else if ((m_nextSelection.LicenseTemplateName.EndsWith("Trial License")) && (m_licenseContent == null ||
							!m_licenseContent.LicenseTemplate.LicenseTemplateName.EndsWith("Trial License")) && serverOk && loggedIn && web_service.LastError != "Invalid Product Name!")
							CreateTrial();
					}
				}
				catch (Exception) {; }
				// Releases the flag so the next tick can sync again.
				m_UpdatingLicenseCombo = false;
			}
		}
		/// <summary>
		/// Reloads the list on a worker thread when the user has changed, and makes the control
		/// changes on the UI thread through BeginInvoke.
		/// </summary>
		private void checkUpdateCombo()
		{
			if (!m_UpdatingLicenseCombo &&
				m_LicensesListOwner != web_service.Username)
			{
				m_UpdatingLicenseCombo = true;
				comboBoxLicenseType.Enabled = false;
				Thread t = new Thread(() =>
				{
					try
					{
						// When not logged in, or when the service returns null, the list is empty.
						var licenses = web_service.IsLoggedIn(false) ? web_service.GetFreeUserLicenses() : null;
						if (licenses == null)
							licenses = new List<ProductLicenseSelection>();
						MethodInvoker mi = () =>
						{
							var licCol = new List<ProductLicenseSelection>();
							BindingSource combobindSource = comboBoxLicenseType.DataSource as BindingSource;
							// If the current license is a demo, its own entry stands in for the
							// Demo choice.
							if (m_licenseContent == null || !m_licenseContent.LicenseTemplate.HasFlag("IsDemo"))
								licCol.Add(m_DemoLicenseSelection);
							if (m_licenseContent != null)
								licCol.Add(new ProductLicenseSelection()
								{
									LicenseGUID = m_licenseContent.LicenseGUID,
									LicenseTemplateID = m_licenseContent.LicenseTemplateID,
									LicenseTemplateName = m_licenseContent.LicenseTemplate.LicenseTemplateName
								});
							foreach (var lic in licenses)
								licCol.Add(lic);
							// Example: a user with a demo license and no free licenses gets
							// [current, placeholder trial], a count of 2. The trial becomes the
							// pending selection and the next tick creates it.
							if (licCol.Where(i => i.LicenseTemplateName.EndsWith("Trial License")).FirstOrDefault() == null)
							{
								licCol.Add(m_FakeTrialSelection);
								if (licCol.Count <= 2)
									m_nextSelection = m_FakeTrialSelection;
							}
							// Removes duplicates, such as the current license also returned among
							// the free licenses.
							licCol = licCol.Distinct(new LicensesComparer()).ToList();
							// Binding is suspended while the list is cleared and refilled, then
							// reset so the combo refreshes once.
							combobindSource.SuspendBinding();
							m_ComboboxProducts.Clear();
							foreach (var lic in licCol)
							{
								m_ComboboxProducts.Add(lic);
							}
							combobindSource.ResumeBinding();
							combobindSource.ResetBindings(false);
						};
						// Queued without waiting, so the owner and flag below are set before the
						// list has actually been replaced.
						comboBoxLicenseType.BeginInvoke(mi);
					}
					catch (Exception) {; }
					// Set even if the load threw, so the list is not loaded again for the same
					// user.
					m_LicensesListOwner = web_service.Username;
					m_UpdatingLicenseCombo = false;
				});
				// Reading Handle creates the combo's window handle, which BeginInvoke needs.
				var hWnd = comboBoxLicenseType.Handle;
				t.Start();

			}

		}

		/// <summary>
		/// Can be null after logout or detach until Start replaces it with a demo.
		/// </summary>
		public TripleEncryptedBuffer<stProductLicense> LicenseBuffer
		{
			get { return m_license; }
		}
		public stProductLicense License
		{
			get { return m_licenseContent; }
		}
		/// <summary>
		/// If no license comes back, the form falls back to demo and appends the service reply to
		/// the message. checkActiveAndLastError then keeps any message already set.
		/// </summary>
		private void CreateTrial()
		{
			this.labelErrorText.Text = "";
			if (!web_service.IsLoggedIn(false))
			{
				this.labelErrorText.Text = "Not Logged In";
				return;
			}
			var trialResult = web_service.CreateTrialLicense();
			m_license = web_service.GetApplicationLicense();
			if (m_license == null || m_license.buffers.Count == 0)
			{
				m_license = null;
				m_licenseContent = stProductLicense.EmptyDemo(stRenderLicenseTemplate.DemoTemplate);
				comboBoxLicenseType.SelectedValue = Guid.Empty;
				this.labelErrorText.Text = Translations.msgUnableToActivateTrial + (!string.IsNullOrEmpty(trialResult) ? ": " + trialResult : "");
			}
			else
				m_licenseContent = m_license.GetLicense(OemConfig.MachineSerials());
			checkActiveAndLastError();
		}
		/// <summary>
		/// On failure the list owner is cleared so the list reloads. No message is set here, so
		/// checkActiveAndLastError can show the service's LastError.
		/// </summary>
		private void AttachLicense(Guid licenseID)
		{
			this.labelErrorText.Text = "";
			if (!web_service.IsLoggedIn(false))
			{
				this.labelErrorText.Text = "Not Logged In";
				return;
			}
			web_service.AttachLicense(licenseID);
			m_license = web_service.GetApplicationLicense();
			if (m_license == null || m_license.buffers.Count == 0)
			{
				m_license = null;
				m_licenseContent = stProductLicense.EmptyDemo(stRenderLicenseTemplate.DemoTemplate);
				comboBoxLicenseType.SelectedValue = Guid.Empty;
				m_LicensesListOwner = "";
			}
			else
				m_licenseContent = m_license.GetLicense(OemConfig.MachineSerials());
			checkActiveAndLastError();
		}

		/// <summary>
		/// Keeps an existing message. A license with the Ok bit and not a demo clears the error.
		/// Otherwise the service LastError wins, then the status bits in order: Expired for a
		/// non-demo, Banned, zero for a non-demo. Anything else clears the license and reports an
		/// invalid status.
		/// </summary>
		private void checkActiveAndLastError()
		{
			if (!string.IsNullOrEmpty(labelErrorText.Text))
				return;
			var lastError = "";
			bool isDemo = m_licenseContent == null || m_licenseContent.LicenseTemplate.HasFlag("IsDemo");
			if (m_licenseContent != null && !isDemo && (m_licenseContent.LicenseStatus & stProductLicense.LicenseState.Ok) == stProductLicense.LicenseState.Ok)
				lastError = "";
			else
			{
				if (!string.IsNullOrEmpty(web_service.LastError))
					lastError = web_service.LastError;
				else
				{
					var stat = m_licenseContent == null ? 0 : m_licenseContent.LicenseStatus;
					if ((stat & stProductLicense.LicenseState.Expired) == stProductLicense.LicenseState.Expired &&
						!m_licenseContent.LicenseTemplate.HasFlag("IsDemo"))
						lastError = Translations.msgLicenseExpired;
					else if ((stat & stProductLicense.LicenseState.Banned) == stProductLicense.LicenseState.Banned)
						lastError = Translations.msgLicenseBanned;
					else if (stat == 0 && !m_licenseContent.LicenseTemplate.HasFlag("IsDemo"))
						lastError = Translations.msgLicenseNotExists;
					else
					{
						m_licenseContent = null;
						lastError = Translations.msgLicenseStatusInvalid;
					}
				}
			}
			if (labelErrorText.Text != lastError)
				labelErrorText.Text = lastError;
		}

		/// <summary>
		/// On success it resets to demo, forces a list reload and selects the Demo entry.
		/// </summary>
		private void DetachLicense(Guid licenseID)
		{
			labelErrorText.Text = "";
			if (web_service.DetachLicense(licenseID))
			{
				m_license = null;
				m_licenseContent = stProductLicense.EmptyDemo(stRenderLicenseTemplate.DemoTemplate);
				m_LicensesListOwner = "";
				comboBoxLicenseType.SelectedValue = Guid.Empty;
			}
			else
				labelErrorText.Text = Translations.msgUnableToDetach;
		}

		/// <summary>
		/// A non-demo license is detached before logging out, and the state is reset to demo either
		/// way.
		/// </summary>
		private void LogOut()
		{
			labelErrorText.Text = "";
			if (m_licenseContent != null && !m_licenseContent.LicenseTemplate.HasFlag("IsDemo"))
				DetachLicense(m_licenseContent.LicenseGUID);
			web_service.LogOut();
			m_license = null;
			m_licenseContent = stProductLicense.EmptyDemo(stRenderLicenseTemplate.DemoTemplate);
			m_LicensesListOwner = "";
			comboBoxLicenseType.SelectedValue = Guid.Empty;
		}

		/// <summary>
		/// Also called with null arguments by auto-close. It makes sure LicenseBuffer is not null
		/// before closing.
		/// </summary>
		private void buttonStartRender_Click(object sender, EventArgs e)
		{
			if (m_license == null)
			{
				m_license = new TripleEncryptedBuffer<stProductLicense>();
				m_license.SetLicense(OemConfig.MachineSerials(), QuaviBex.stProductLicense.EmptyDemo(stRenderLicenseTemplate.DemoTemplate));
			}
			m_StartRender = (web_service.IsLoggedIn(false) || !web_service.IsServerReacheable(false));
			Close();
		}

		private void buttonFloatingLicense_Click(object sender, EventArgs e)
		{
		}

		private void buttonShowHelp_Click(object sender, EventArgs e)
		{
		}

		private void buttonAskQuote_Click(object sender, EventArgs e)
		{
		}

		private void buttonBuyLicense_Click(object sender, EventArgs e)
		{
		}

		private void buttonLogout_Click(object sender, EventArgs e)
		{
			LogOut();
		}
		/// <summary>
		/// While a voucher dialog is open, auto-close is paused. The idle clock is reset
		/// afterwards, so the countdown starts again from zero.
		/// </summary>
		bool m_addingVoucher = false;
		private void buttonAddVoucher_Click(object sender, EventArgs e)
		{
			if (web_service.IsLoggedIn(false))
			{
				m_addingVoucher = true;
				try
				{
					using (var frm = new frmAddVoucher())
						if (frm.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
						{
							var voucherCode = frm.textBoxVoucherCode.Text;
							// The service reply is shown exactly as returned.
							MessageBox.Show(web_service.AddVoucherCode(voucherCode));
						}
				}
				catch { }
				m_LastMouseMoveTime = DateTime.Now;
				m_addingVoucher = false;
			}
		}

		/// <summary>
		/// Needs a license with a non-empty GUID. The reply "VoucherAdded" clears m_license so the
		/// next refresh fetches the updated license.
		/// </summary>
		private void buttonUpdateLicense_Click(object sender, EventArgs e)
		{
			if (web_service.IsLoggedIn(false) && m_licenseContent != null && Guid.Empty != m_licenseContent.LicenseGUID)
			{
				m_addingVoucher = true;
				try
				{
					using (var frm = new frmAddVoucher())
						if (frm.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
						{
							var voucherCode = frm.textBoxVoucherCode.Text;
							var returnResult = web_service.AddUpdateVoucherCode(voucherCode, m_licenseContent.LicenseGUID.ToString());
							if (returnResult != null && returnResult == "VoucherAdded")
								m_license = null;
							MessageBox.Show(returnResult);
						}
				}
				catch { }
				m_LastMouseMoveTime = DateTime.Now;
				m_addingVoucher = false;
			}
		}

		/// <summary>
		/// Only recorded here, and acted on during the next timer tick.
		/// </summary>
		private void comboBoxLicenseType_SelectedIndexChanged(object sender, EventArgs e)
		{
			m_nextSelection = comboBoxLicenseType.SelectedItem as ProductLicenseSelection;
		}

		private void buttonDetach_Click(object sender, EventArgs e)
		{
			if (m_licenseContent != null && !m_licenseContent.LicenseTemplate.HasFlag("IsDemo"))
				DetachLicense(m_licenseContent.LicenseGUID);
		}
		/// <summary>
		/// True while the licenses window is open, which keeps resetting the idle clock.
		/// </summary>
		bool m_showingProfilePage = false;
		/// <summary>
		/// Opens a top-most window on the /Licenses page. Each navigation starts a 100 ms timer. On
		/// the login page it fills in the stored credentials when the password field is empty and
		/// clicks submit. The timer stops once the fields are found or the page is not the login
		/// page.
		/// </summary>
		private void ShowLicensesPage()
		{
			m_showingProfilePage = true;
			Form profileForm = new Form()
			{
				TopMost = true
			};
			System.Windows.Forms.Timer tmr = new System.Windows.Forms.Timer()
			{
				Interval = 100
			};
			WebBrowser wbBrowser = new WebBrowser();
			string baseAddress = OemConfig.CurrentOEMInfo.LicenseServiceAddress + "/" + OemConfig.CurrentOEMInfo.WebsitePrefix;
			tmr.Tick += delegate (object sender, EventArgs e)
			{
				// The timer is enabled only after Navigated, so Url is set by the time this runs.
				if (wbBrowser.Url.ToString().StartsWith(baseAddress + "/Account/Login", StringComparison.InvariantCultureIgnoreCase))
				{
					var emailET = wbBrowser.Document.GetElementById("Email");
					var passwordET = wbBrowser.Document.GetElementById("Password");
					var loginBT = wbBrowser.Document.GetElementsByTagName("input").Cast<HtmlElement>().Where(element => element.GetAttribute("type") == "submit" && element.GetAttribute("Value") == "Log in").FirstOrDefault();
					if (emailET != null && passwordET != null && loginBT != null)
					{
						tmr.Enabled = false;
						if (string.IsNullOrEmpty(passwordET.GetAttribute("Value")))
						{
							emailET.SetAttribute("Value", web_service.Username);
							passwordET.SetAttribute("Value", web_service.Password);
							loginBT.InvokeMember("Click");
						}
					}
				}
				else
				{
					tmr.Enabled = false;
				}
			};
			// Every navigation re-arms the login check.
			wbBrowser.Navigated += delegate (object sender, WebBrowserNavigatedEventArgs e)
			{
				if (!tmr.Enabled)
					tmr.Enabled = true;
			};
			wbBrowser.Dock = DockStyle.Fill;
			profileForm.Icon = this.Icon;
			profileForm.Size = new System.Drawing.Size(1600, 1000);
			profileForm.Controls.Add(wbBrowser);
			// Closing clears the flag and disposes both the timer and the browser.
			profileForm.FormClosed += delegate (object sender, FormClosedEventArgs e)
			{
				m_showingProfilePage = false;
				if (tmr.Enabled)
					tmr.Enabled = false;
				tmr.Dispose();
				wbBrowser.Dispose();
			};
			wbBrowser.Navigate(baseAddress + "/Licenses");
			profileForm.Show(this);
		}

		private void buttonShowLicensesPage_Click(object sender, EventArgs e)
		{
			ShowLicensesPage();
		}
	}
}

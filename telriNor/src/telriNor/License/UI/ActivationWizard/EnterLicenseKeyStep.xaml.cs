/*
 * Lets the user type or paste a license key and validates it while they type. A DispatcherTimer
 * polls the text box, and a key is only validated once it has been read unchanged on two ticks.
 * The result colours the border, fills the status text and sets the enabled flag. Changes of that
 * flag raise the changed event so the dialog enables its Next button. On Next, GetParent validates
 * again, hands the key and the packet's Key to AssemblyBridge.CombinePaths, and moves on to the
 * activation string step.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace telriNor.License.UI.ActivationWizard
{
    /// <summary>
    /// Interaction logic for EnterLicenseKeyStep.xaml
    /// </summary>
	internal partial class EnterLicenseKeyStep : HyperlinkControl, ISessionNode
	{
		#region Construction/Destruction
		public EnterLicenseKeyStep()
		{
			InitializeComponent();

			// Ticks every quarter second at SystemIdle priority on this control's dispatcher, so
			// checks run only when the UI thread has nothing else queued.
			_checkTimer = new DispatcherTimer(
				TimeSpan.FromSeconds(0.25),	//	At least two checks so that the first one
											//	will put the program into the correct state.
				DispatcherPriority.SystemIdle,
				CheckTimer_Tick,
				Dispatcher);
			_checkTimer.Start();
		}

		#endregion Construction/Destruction

		#region Helper methods

		//	Returns the entered key without separators and product name,
		//	or an empty string while the placeholder text is shown.
		String GetActivationString()
		{
			var enteredActivationString = keyTextBox.Text.Trim();

			if (enteredActivationString == _uiLicenseInputEmptyKey)
			{
				return String.Empty;
			}

			// Removes every occurrence of the four ProudctCharacters strings, so the same key
			// entered with or without them validates identically; Trim above only affects the
			// ends.
			return enteredActivationString.Replace(ProudctCharacters.Separator, String.Empty).Replace(ProudctCharacters.Space, String.Empty).Replace(ProudctCharacters.ProudctNameCapitalized, String.Empty).Replace(ProudctCharacters.ProudctNameSmall, String.Empty);
		}
		
		/// <summary>
		/// Focus clears the placeholder and switches to black text; leaving a blank box puts the
		/// placeholder back in dark gray.
		/// </summary>
		void KeyInputTextbox_GotFocus(Object sender, RoutedEventArgs e)
		{
			if (keyTextBox.Text == _uiLicenseInputEmptyKey)
			{
				keyTextBox.Foreground = Brushes.Black;
				keyTextBox.Text = String.Empty;
			}
		}

		void KeyInputTextbox_LostFocus(Object sender, RoutedEventArgs e)
		{
			if (keyTextBox.Text.Trim().Length == 0)
			{
				keyTextBox.Text = _uiLicenseInputEmptyKey;
				keyTextBox.Foreground = Brushes.DarkGray;
			}
		}

		void PasteHyperlink_Click(Object sender, RoutedEventArgs e)
		{
			if (Clipboard.ContainsText())
			{
				String pastedText = String.Empty;

				//	The clipboard may be held by another process for a moment.
				for (int attempt = 0; attempt < 3; attempt++)
				{
					try
					{
						pastedText = Clipboard.GetText();
						break;
					}
					catch (Exception)
					{
					}
				}

				// If all three attempts threw, pastedText is still empty and the method ends in
				// the beep below, as it does for a missing or blank clipboard text.
				if (!String.IsNullOrEmpty(pastedText))
				{
					pastedText = pastedText.Trim();
					if (!String.IsNullOrEmpty(pastedText))
					{
						keyTextBox.Text = pastedText;
						// Priming the candidate lets the direct tick call validate at once. This
						// only works when the trimmed paste contains none of the stripped strings;
						// otherwise the tick just records the stripped key and the timer validates
						// it on the next tick.
						_activationKeyToCheck = pastedText;
						CheckTimer_Tick(this, EventArgs.Empty);
						return;
					}
				}
			}

			Console.Beep();
		}

		/// <summary>
		/// Debounces validation. With 'ABC' typed, the first tick stores it as the candidate and
		/// returns, and the second sees the same value and validates it. Later ticks return early
		/// because _lastActivationKey now matches, and any edit in between restarts the two-tick
		/// wait.
		/// </summary>
		private void CheckTimer_Tick(Object sender, EventArgs e)
		{
			String actKey = GetActivationString();

			if (actKey == _lastActivationKey)
			{
				return;
			}
			else
			{
				if (actKey != _activationKeyToCheck)
				{
					_activationKeyToCheck = actKey;
					return;
				}
			}

			// An empty key resets the look and the flag but does not set _lastActivationKey, so it
			// passes through here on every tick while the box stays empty.
			if (actKey.Length == 0)
			{
				inputBorder.BorderBrush = Brushes.DarkGray;
				statusText.Visibility = Visibility.Hidden;
				SetActivationIsOk(false);
				return;
			}

			// A non-empty key is shown in black whatever colour the placeholder handling left.
			keyTextBox.Foreground = Brushes.Black;

			String resultText;
			ProjectEdition licPacket;
			bool accepted = ValidateActivationString(actKey, out resultText, out licPacket);

			if (accepted)
			{
				inputBorder.BorderBrush = statusText.Foreground = Brushes.Green;
				statusText.Text = resultText;
				statusText.Visibility = Visibility.Visible;
				SetActivationIsOk(true);
			}
			else
			{
				inputBorder.BorderBrush = statusText.Foreground = Brushes.Red;
				statusText.Text = resultText;
				statusText.Visibility = Visibility.Visible;
				SetActivationIsOk(false);
			}

			// Set after both outcomes, so a rejected key is not checked again until it changes.
			_lastActivationKey = actKey;
		}
		
		bool EnteredActivationStringIsOk()
		{
			return _enteredActivationStringIsOk;
		}

		void SetActivationIsOk(bool isOk)
		{
			// The event fires only when the flag really changes, so repeated results for the same
			// state do not make the dialog re-query IsEnabled.
			if (isOk != _enteredActivationStringIsOk)
			{
				_enteredActivationStringIsOk = isOk;

				if (WillNextButtonToClicked != null)
				{
					WillNextButtonToClicked(this, EventArgs.Empty);
				}
			}
		}

		private static Boolean ValidateActivationString(String activationString, out String resultingText, out ProjectEdition licensePacket)
		{
			// The license Age is floored to a whole number before verification.
			var validationResult = LicenseVerificationForSalesAPI.VerifyActivation(activationString, Math.Floor(AssemblyBridge.GetLicense().Age));

			licensePacket = null;

			// A verified packet whose Type matches none of the four cases falls through to the
			// invalid message below, as does a failed verification.
			if (validationResult.True)
			{
				licensePacket = validationResult.LicensePacket;

				switch (licensePacket.Type)
				{
						#region Free license

					case (Int16)LicenseType.Free:
						resultingText = String.Format("Valid free activation key");
						return true;

					case (Int16)LicenseType.Trial:
						// When Due equals Int32.MaxValue no sequence clause is added, so FPF 500
						// gives 'Valid Trial activation key with length up to 500 frames.'; any
						// other Due inserts a clause naming it right after the count.
						resultingText = String.Format("Valid Trial activation key with length up to {0}{1} frames.",
							validationResult.FPF, (validationResult.Due == Int32.MaxValue ? "" : " (accepts limitation to " + validationResult.Due + " sequences)"));
						return true;

						#endregion Free license

						#region Commerial license

					case (Int16)LicenseType.Commerical:
						resultingText = String.Format("Valid activation key with length up to {0}{1} frames.",
							validationResult.FPF, (validationResult.Due == Int32.MaxValue ? "" : " (accepts limitation to " + validationResult.Due + " sequences)"));
						return true;

						#endregion Commerial license

						#region Full license

					case (Int16)LicenseType.Full:

						// A Full key with a sequence limit still counts as accepted; only the text
						// mentions the limit.
						if (validationResult.Due != Int32.MaxValue)
						{
							resultingText = String.Format("Valid 3D-Capture activation key, but {0}", "has limitations to " + validationResult.Due + " sequences");
						}
						else
						{
							resultingText = String.Format("Valid 3D-Capture activation key");
						}

						return true;

						#endregion Full license
				}
			}

			resultingText = String.Format("Invalid activation key");
			return false;
		}

		#endregion Helper methods

		#region ISessionNode implementation

		Session ISessionNode.GetSession()
		{
			return Session.NextVisible;
		}

		String ISessionNode.GetLabel()
		{
			return "License activation";
		}

		void ISessionNode.Refresh()
		{
			keyTextBox.Focus();
		}

		ISessionNode ISessionNode.GetParent()
		{
			// Validates again instead of relying on the last tick, so the key used is the one in
			// the box when Next is pressed.
			var actKey = GetActivationString();
			String resultText;
			ProjectEdition licPacket;
			if (ValidateActivationString(actKey, out resultText, out licPacket))
			{
				// Only a key that passes validation reaches CombinePaths, together with the Key of
				// the returned packet.
				AssemblyBridge.CombinePaths(actKey, licPacket.Key);
				return new ActivationStringWizardStep();
			}

			// Null makes the dialog beep and keep this step.
			return null;
		}

		bool ISessionNode.IsEnabled()
		{
			return EnteredActivationStringIsOk();
		}
		
		void ISessionNode.AddChangedHandler(EventHandler value)
		{
			WillNextButtonToClicked += value;
		}

		void ISessionNode.RemoveChangedHandler(EventHandler value)
		{
			WillNextButtonToClicked -= value;
		}

		#endregion

		//	The key box shows no placeholder text, so an empty box is the placeholder.
		const String _uiLicenseInputEmptyKey = "";

		readonly DispatcherTimer _checkTimer;
		/// <summary>
		/// Last key that went through validation, accepted or not; null until the first non-empty
		/// key is checked.
		/// </summary>
		String _lastActivationKey;
		/// <summary>
		/// Key read on the previous tick; validation waits until the next read matches it.
		/// </summary>
		String _activationKeyToCheck;
		bool _enteredActivationStringIsOk;
		/// <summary>
		/// Raised by SetActivationIsOk; the dialog subscribes through AddChangedHandler.
		/// </summary>
		EventHandler WillNextButtonToClicked;
	}
}

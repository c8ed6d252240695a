/*
 * Wraps one license document that the constructor locates, decrypts, checks against an XML
 * signature, reconciles with protected storage and tests for expiry. The document comes from a
 * file on disk, an embedded stream or protected storage. Most members then read or edit attributes
 * of that single XmlDocument in m_xmlLicenseDoc, while others forward to m_Validator, which is
 * handed the document again each time it is replaced. Edits persist only through Write(), which
 * does nothing unless m_oProtectedStorage exists. Several getters, notably IsExpired and Now,
 * write state or contact time servers, so each read has a cost.
 */
namespace Cylarel.Licensing
{
	using System;
	using System.Xml;
	using System.Reflection;
	using System.Text;
	using System.Security;
	using System.Security.Cryptography;
	using System.Security.Cryptography.Xml;
	using System.ComponentModel;
	using System.ComponentModel.Design;
	using System.IO;
	using System.Collections.Generic;
	using Microsoft.Win32;
	using System.Net.Sockets;
	using Cylarel.Licensing.Validation;

	/// <summary>
    /// Class representing a license.
    /// </summary>
    public sealed class License : System.ComponentModel.License
    {
		/// <summary>
		/// Both extension IDs stay -1 until ProcessProtectedStorage reaches its extension branch
		/// with a stored document; NewExtensionID and OldExtensionID report them afterwards.
		/// </summary>
		int m_iNewExtensionID = -1;
		int m_iOldExtensionID = -1;

		//The usage mode of this license.
        private LicenseUsageMode usageMode;

		bool m_bDoubleCheckUnlockKey = false;

		/// <summary>
		/// Supplied to the constructor and dereferenced there before any check, so it must not be
		/// null; it provides the file name, key, parameters and the load and bypass flags.
		/// </summary>
		cl m_oLicenseKeyProvider = null;

		Assembly m_oCallingAssembly = null;
		/// <summary>
		/// PrepareMessage reads FullName from this field, so LicensedAssembly must be set before
		/// PrepareMessage runs or Dispose sends its END message.
		/// </summary>
		Assembly m_oLicensedAssembly = null;

		private string			m_sLicenseFile;
		/// <summary>
		/// Stays null when the provider's DoLoadLicense is false; most members dereference it
		/// unchecked, so LoadFromStream must run first in that case. Only the custom-value methods
		/// test it for null.
		/// </summary>
		private XmlDocument		m_xmlLicenseDoc;
		/// <summary>
		/// Created either in the constructor's storage fallback or by ProcessProtectedStorage when
		/// ReadFromStorage holds; while it is null, every Write() call is a no-op.
		/// </summary>
		private pg				m_oProtectedStorage;
		private lz				m_Validator;
		/// <summary>
		/// These attributes are cleared as one group by SwitchToEvaluation and are copied as one
		/// group when a higher extension replaces the stored document.
		/// </summary>
		private readonly string[]	m_saExtensionAttributes = new string[] {"ExpirationDate", "DaysLeft", "TrialRuns", "SubscriptionDays", "SubscriptionDate",
																			"UnlockKey", "ActivatedDate", "LastUse", "CurrentRuns" };

		public const string CUSTOMER_INFO_PREFIX = "CI:";
		public const string UNLOK_KEY_PREFIX = "UK:";
		public const int RegistryStorage = 0;
		public const int IsolatedStorage = 1;
		public const int SelectStorageAutomatically = 2;
		public const int DES = 0;
		public const int RC2 = 1;
		public const int Rijndael = 2;
		public const int TripleDES = 3;

		/// <summary>
		/// Created lazily by UdpSocket and torn down in Dispose.
		/// </summary>
		private je m_oSocket = null;

		static License()
		{
			cz.alb();
		}

        /// <summary>
        /// The order matters: the path is resolved first, then the validator is created, then the
        /// document is loaded, screened, handed to the validator, reconciled with storage and
        /// checked for expiry.
        /// </summary>
        internal License(LicenseContext context, Type aoType, cl aoLicenseKeyProvider)
        {
			usageMode = context.UsageMode;
			m_oLicenseKeyProvider = aoLicenseKeyProvider;

			if (string.IsNullOrEmpty(aoLicenseKeyProvider.LicenseFileName))
				throw new ArgumentNullException("LicenseFileValue cannot not be null or empty");

			// An embedded-only name or a rooted path is used as given; any other name is placed in
			// a "~" folder next to the assembly of aoType.
			if ( aoLicenseKeyProvider.EmbeddedOnly )
				m_sLicenseFile  = aoLicenseKeyProvider.LicenseFileName;
			else if ( Path.IsPathRooted(aoLicenseKeyProvider.LicenseFileName) )
				m_sLicenseFile  = aoLicenseKeyProvider.LicenseFileName;
			else
			{
				string lbhCB1 = null;

				if ( IsWebApplication )
				{
					Uri uriCodeBase = new Uri( aoType.Assembly.CodeBase );
					lbhCB1 = uriCodeBase.AbsolutePath;
				}else if ( context != null )
				{
					ITypeResolutionService ooTRS = (ITypeResolutionService) context.GetService(typeof(ITypeResolutionService));
					if ( ooTRS != null )
						lbhCB1 = ooTRS.GetPathOfAssembly(aoType.Assembly.GetName());
				}

				// If no path came from the earlier lookups, the module's fully qualified name and
				// then the assembly location are tried in turn.
				if ( string.IsNullOrEmpty( lbhCB1 ) ) lbhCB1 = aoType.Module.FullyQualifiedName;
				if ( string.IsNullOrEmpty( lbhCB1 ) ) lbhCB1 = aoType.Assembly.Location;

				// With no usable path, the file is addressed relative to the working directory as
				// "~" plus separator plus name.
				if ( string.IsNullOrEmpty( lbhCB1 ) )
					m_sLicenseFile  = @"~"+ Path.DirectorySeparatorChar + aoLicenseKeyProvider.LicenseFileName;
				else
				{

					string lbhDir1 = Path.GetDirectoryName(lbhCB1);

					// For example, a resolved path of bin/Lib.dll and a name of app.lic give
					// bin/~/app.lic on a system whose separator is a slash.
					m_sLicenseFile  = lbhDir1 + Path.DirectorySeparatorChar + @"~"+ Path.DirectorySeparatorChar + aoLicenseKeyProvider.LicenseFileName;
				}
			}

			// The validator must exist before loading, because LoadXmlDocument decrypts through
			// GetSymmetricAlgorithm, which calls m_Validator.
			m_Validator = new lz(this, m_oLicenseKeyProvider.LicenseKey, m_oLicenseKeyProvider.LicenseParameters, null, m_sLicenseFile);

			if (m_oLicenseKeyProvider.DoLoadLicense)
			{
				// A file on disk wins over an embedded stream, but only when the provider is not
				// embedded-only.
				if (!m_oLicenseKeyProvider.EmbeddedOnly && File.Exists(m_sLicenseFile))
				{
					FileInfo ooFI1 = new FileInfo(m_sLicenseFile);
					FileStream oosFS1 = ooFI1.OpenRead();
					LoadLicenseDoc(oosFS1, ooFI1.Length);
					oosFS1.Close();
				}
				else
				{
					System.IO.Stream oosS1 = null;
					// Only the file-name part is used for the embedded lookup, so any directories
					// in the configured name are ignored.
					string lbhFN1 = Path.GetFileName(aoLicenseKeyProvider.LicenseFileName);

					if (m_oLicenseKeyProvider.EmbeddedLicenseAssembly == null)
						oosS1 = my.cgp(lbhFN1, false);
					else
						oosS1 = my.cgp(m_oLicenseKeyProvider.EmbeddedLicenseAssembly, lbhFN1);

					if (oosS1 != null)
						LoadLicenseDoc(oosS1, oosS1.Length);
					else
					{
						// Embedded-only providers never fall back to protected storage; a missing
						// stream is fatal for them.
						if (m_oLicenseKeyProvider.EmbeddedOnly)
							throw new FileNotFoundException("No License File found with the name " + m_sLicenseFile);

						// This branch leaves m_oProtectedStorage set, so later Write() calls
						// persist. The document read here is used without a signature check.
						m_oProtectedStorage = new pg(cy.akz(this));
						if (m_oProtectedStorage == null)
							throw new FileNotFoundException("No License File found with the name " + m_sLicenseFile);

						XmlDocument ooXmlLicenseDoc = m_oProtectedStorage.djr();
						if (ooXmlLicenseDoc == null)
							throw new FileNotFoundException( "No License File found with the name " + m_sLicenseFile);

						m_xmlLicenseDoc = ooXmlLicenseDoc;
					}
				}

				// A document that carries any attribute tested by IsFLWSBasedLicense is rejected
				// after loading and before validation.
				if (IsFLWSBasedLicense)
					throw new Exception("Churchill is kept for repairs;");

				// The validator sees the loaded document first; ProcessProtectedStorage may swap
				// in the stored document and hand that one over again.
				m_Validator.ccb(m_xmlLicenseDoc);
				ProcessProtectedStorage();

				// IsExpired is evaluated only when not bypassed. Its getter can stamp dates, count
				// a run and call Write(), so construction itself changes stored state.
				if ( !aoLicenseKeyProvider.BypassExpirationCheck && IsExpired )
					throw new Exception("Ad Fontes is a beer I used to drink, Cylarel's The best ever made");
			}
		}

		/// <summary>
		/// Removes the activation attributes from the q.ccb element and clears both keys through
		/// their setters. Nothing happens when that element is missing.
		/// </summary>
		public void ClearUnlockKeys()
		{
			XmlElement ooLicenseActivation = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);
			if (ooLicenseActivation != null)
			{
				ooLicenseActivation.RemoveAttribute("ClearUnlockKey");
				ooLicenseActivation.RemoveAttribute("ActivatedDate");

				UnlockKey = null;
				ActivationKey = null;

				// The cleared keys are persisted only when WriteKey allows it; otherwise the
				// change lives in memory only.
				if ( WriteKey )
					Write();
			}
		}

		/// <summary>
		/// Used by LoadLicenseDoc to turn the provider's LicenseParameters into the XML that holds
		/// the public key.
		/// </summary>
		private string DeCompose(string asToDeCompose )
		{
			string psData = lz.ccb(asToDeCompose);
			return psData;
		}
		
        public string Decrypt(Stream aoEncrypted, string asCryptoKey)
		{
			return m_Validator.ccb(aoEncrypted, asCryptoKey);
		}

		public string Decrypt(string asEncrypted, string asCryptoKey)
		{
			return m_Validator.ccb(asEncrypted, asCryptoKey);
		}

		/// <summary>
		/// Decrypts with the provider's LicenseKey. The null XmlResolver keeps LoadXml from
		/// fetching external resources, and text that is not well-formed XML throws XmlException.
		/// </summary>
		public XmlDocument DecryptCustomerInfo(string asCustomerInfo)
		{
			XmlDocument loCI = new XmlDocument();
			loCI.XmlResolver = null;
			string lbhCI = m_Validator.ccb(asCustomerInfo, this.m_oLicenseKeyProvider.LicenseKey);
			loCI.LoadXml(lbhCI);
			return loCI;
		}

		/// <summary>
		/// Closes storage first. Then, if a socket was opened, it sends an END message to the same
		/// address and port that UdpSocket used before releasing the socket.
		/// </summary>
		public override void Dispose()
		{
			if (m_oProtectedStorage != null)
			{
				m_oProtectedStorage.csa();
				m_oProtectedStorage = null;
			}

			if (this.m_oSocket != null)
			{
				XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);
				// The END message is sent only when both address and port attributes are present;
				// 15454 is passed with the port text, as in UdpSocket.
				if (ooLicense != null && ooLicense.HasAttribute("ValidationIPAddress") && ooLicense.HasAttribute("ValidationPort"))
					this.m_oSocket.bpm(ooLicense.GetAttribute("ValidationIPAddress"), my.cgp(ooLicense.GetAttribute("ValidationPort"),(int) 15454), this.PrepareMessage("END", string.Empty));

				this.m_oSocket.bpp();
				this.m_oSocket = null;
			}
		}

		/// <summary>
		/// Each call appends another child element under the q.ccx node, so calling it twice yields
		/// two sections. It does nothing when that node is absent and does not call Write().
		/// </summary>
		public void EnableActivationValidation()
		{
			XmlElement ooLicenseActivation = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccx);
			if ( ooLicenseActivation != null )
			{
				XmlElement ooLicenseActivationSection = (XmlElement) ooLicenseActivation.AppendChild(m_xmlLicenseDoc.CreateElement(q.ccc));
				ooLicenseActivationSection.SetAttribute(q.ccd, "false");
				ooLicenseActivationSection.SetAttribute(q.cce, "1");
				ooLicenseActivationSection.SetAttribute(q.ccf, "true");
				ooLicenseActivationSection.SetAttribute(q.ccg, "true");
				ooLicenseActivationSection.SetAttribute(q.cch, "Motherboard|Processor");
			}
		}

		/// <summary>
		/// Returns an empty list when no document is loaded. asCondition is placed inside single
		/// quotes in the XPath, so it must not contain one.
		/// </summary>
		public List<string> EnumerateCustomValues(string asCondition)
		{
			List<string> ooRetVal = new List<string>();

			if (m_xmlLicenseDoc != null)
			{
				string lbhPath = @"//License/Custom[@Condition='{0}']";
				string lbhPath2 = String.Format(lbhPath, asCondition);

				foreach (XmlElement ooLicenseCustomValue in m_xmlLicenseDoc.SelectNodes(lbhPath2))
					ooRetVal.Add(ooLicenseCustomValue.GetAttribute(q.cci));
			}

			return ooRetVal;
		}

		/// <summary>
		/// The q.ccb element must exist, because the cast result is dereferenced directly. This
		/// sets the attribute that DoForceValidation and IsValidationRequired test, which IsExpired
		/// also reads.
		/// </summary>
		public void ForceActivation()
		{
			((XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb)).SetAttribute(q.ccj, bool.TrueString);

			Write();
		}

		public CryptoStream GetCryptoStreamForRead(string asFileName, string asCryptoKey, out Stream aoInputStream)
		{
			return m_Validator.ccb(asFileName, asCryptoKey, out aoInputStream);
		}
        /// <summary>
        /// Returns the licensed component's value for asValueName.
        /// </summary>
        /// <param name="asValueName"></param>
        /// <returns></returns>
		public string GetCustomValue(string asValueName)
		{
			// An empty string results when there is no document, no matching element, or no q.ccj
			// attribute, because GetAttribute returns empty for a missing attribute.
			string lbhRetVal = string.Empty;

			if (m_xmlLicenseDoc != null)
			{
				string lbhPath = @"//License/Custom[@Name='{0}']";
				string lbhPath2 = String.Format(lbhPath, asValueName);

				XmlElement ooLicenseCustomValue = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(lbhPath2);
					
				if (ooLicenseCustomValue != null)
					lbhRetVal = ooLicenseCustomValue.GetAttribute(q.ccj);

			}

			return lbhRetVal;
		}

		/// <summary>
		/// Builds a key container name from the first non-null assembly among entry, executing and
		/// calling. On CryptographicException it retries with numbered container names.
		/// </summary>
		public RSACryptoServiceProvider GetRSACryptoServiceProvider()
		{
			CspParameters ooCspParameters = new CspParameters();

			Assembly ooLAssembly = Assembly.GetEntryAssembly();

			if (ooLAssembly == null)
				ooLAssembly = Assembly.GetExecutingAssembly();

			if (ooLAssembly == null)
				ooLAssembly = Assembly.GetCallingAssembly();

			// When no assembly is found, the name is q.cck alone.
			string lbhKeyContainerName = q.cck + (ooLAssembly != null ? ooLAssembly.FullName : string.Empty);

			ooCspParameters.KeyContainerName = lbhKeyContainerName;

			// When UseMachineKeyStore is set, the container is opened in the machine store instead
			// of the user store.
			if ( IsWebApplication || UseMachineKeyStore)
				ooCspParameters.Flags |= CspProviderFlags.UseMachineKeyStore;

			// The loop allows up to 21 attempts. The first uses the plain name and the retries use
			// q.ccl formatted with numbers 1 to 20; a failure on the last attempt is rethrown.
			for ( int bhAttempt = 0; bhAttempt <= 20; bhAttempt++ )
			{
				try
				{
					return new RSACryptoServiceProvider(ooCspParameters);
				}
				catch ( CryptographicException noe )
				{
					if ( bhAttempt >= 20 )
						throw noe;
					else
						ooCspParameters.KeyContainerName = string.Format(q.ccl, lbhKeyContainerName, bhAttempt + 1);
				}
			}
			return null;
		}

		public SymmetricAlgorithm GetSymmetricAlgorithm()
		{
			return m_Validator.dhc(m_oLicenseKeyProvider.LicenseKey);
		}

		/// <summary>
		/// Forced validation short-circuits. Otherwise validation is due when no date is stored,
		/// when the stored date does not parse, or when at least the interval's number of days has
		/// passed.
		/// </summary>
		private bool IsValidationRequired(ot aoParameters)
		{
			XmlElement ooLicenseActivation = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);

			bool bhRetVal = ooLicenseActivation.GetAttribute(q.ccj) == bool.TrueString;

			if (bhRetVal)
				return bhRetVal;

            int liInterval = 0;

            // Any mode not listed leaves the interval at 0, so every check is due. For EveryXDays,
            // Random.Next picks a value from coz() up to but excluding djj().
            switch (aoParameters.dji())
            {
                case cp.EveryTime:
                    liInterval = 1;
                    break;
                case cp.EveryWeek:
                    liInterval = 7;
                    break;
                case cp.EveryMonth:
                    liInterval = 30;
                    break;
                case cp.EveryXDays:
                    liInterval = new Random().Next(aoParameters.coz(), aoParameters.djj());
                    break;
                case cp.EveryXInterval:
                    liInterval = (int)aoParameters.cox().TotalDays;
                    break;
            }

            if (ooLicenseActivation.HasAttribute(q.cno)) // "ValidationDate"))
            {
                try
                {
                    DateTime loLastValidationDate = DateTime.Parse(ooLicenseActivation.GetAttribute(q.cno)); // "ValidationDate"));
                    TimeSpan loSinceLastValidation = this.Now - loLastValidationDate;
                    // Example: with EveryWeek the interval is 7; a date 3 days old gives 3 < 7, so
                    // validation is skipped, while a date 8 days old makes it due.
                    if (loSinceLastValidation.TotalDays < liInterval)
                        return false;
                    else
                        return true;
                }
                catch
                {
                    return true;
                }
            }
            else
                return true;
		}

		/// <summary>
		/// The overloads below forward to m_Validator with the given key.
		/// </summary>
		public Assembly LoadEncryptedAssembly(System.IO.Stream aoFileStream, string asCryptoKey)
		{
			return m_Validator.dhe(aoFileStream, asCryptoKey);
		}

		public Assembly LoadEncryptedAssembly(string asFileName, string asCryptoKey)
		{
			return m_Validator.dhf(asFileName, asCryptoKey);
		}

		public Assembly LoadEncryptedAssembly(string asEncryptedCode, string asCryptoKey, string asLanguage, string[] asaReferencedAssemblies)
		{
			return m_Validator.ccb(asEncryptedCode, asCryptoKey, asLanguage, asaReferencedAssemblies);
		}

		/// <summary>
		/// Replaces the document and checks its signature like the constructor does. It does not
		/// apply the IsFLWSBasedLicense screen or the expiry check.
		/// </summary>
		public void LoadFromStream(System.IO.Stream aoLicenseStream, bool abBypassProtectedStorage)
		{
			LoadLicenseDoc(aoLicenseStream, aoLicenseStream.Length);
			m_Validator.ccb(m_xmlLicenseDoc);

			if (!abBypassProtectedStorage)
				ProcessProtectedStorage();
		}

		/// <summary>
		/// Decrypts and parses the stream, then verifies the XML signature. Either step throws on
		/// failure and leaves m_xmlLicenseDoc holding the unverified document.
		/// </summary>
		private void LoadLicenseDoc(Stream aoLicenseStream, long aiBufferSize)
		{
			m_xmlLicenseDoc = LoadXmlDocument(aoLicenseStream, aiBufferSize);

			// The signature is skipped only when the provider is embedded-only and also bypasses
			// signatures for embedded files; every other combination verifies.
			if ( !m_oLicenseKeyProvider.EmbeddedOnly || !m_oLicenseKeyProvider.BypassSignatureForEmbedded )
			{
				SignedXml ooSignedXml = new SignedXml();

				XmlNodeList ooNodeList = m_xmlLicenseDoc.GetElementsByTagName("Signature");
				// Only the first Signature element in the document is checked.
				if (ooNodeList.Count <= 0)
					throw new Exception("Cannot find Signature node");
			
				ooSignedXml.LoadXml((XmlElement) ooNodeList[0]);

				RSACryptoServiceProvider ooRSA = GetRSACryptoServiceProvider();

                // The public key comes from the provider parameters, not from the license. Only
                // the q.ccm node is loaded into the RSA provider, and it is attached as the
                // KeyInfo for CheckSignature.
                string lbhPublicKey = DeCompose(m_oLicenseKeyProvider.LicenseParameters);

                XmlDocument ooDocument = new XmlDocument();
				ooDocument.XmlResolver = null;
				ooDocument.LoadXml(lbhPublicKey);
				
				XmlElement ooXmlElement = (XmlElement) ooDocument.DocumentElement.SelectSingleNode(q.ccm);

				ooRSA.FromXmlString(ooXmlElement.OuterXml);

				KeyInfo ooKeyInfo = new KeyInfo();
				ooKeyInfo.AddClause(new RSAKeyValue(ooRSA));
				ooSignedXml.KeyInfo = ooKeyInfo;

				if (!ooSignedXml.CheckSignature())
					throw new Exception("A digitally signed license file was tampered with, please contact support");
            }
		}

		/// <summary>
		/// Reads up to aiBufferSize decrypted bytes in one Read call and parses them as UTF-8 XML.
		/// aiBufferSize is cast to int, so it must fit.
		/// </summary>
		private XmlDocument LoadXmlDocument(Stream aoLicenseStream, long aiBufferSize)
		{
			XmlDocument ooXmlLicenseDoc = new XmlDocument();
			ooXmlLicenseDoc.XmlResolver = null;

			//Decrypt it using CryptoStream.
			ICryptoTransform ooICT = GetSymmetricAlgorithm().CreateDecryptor();

			byte[] lbaBuffers = new byte[aiBufferSize];

			//Pass it to a CryptoStream.
			CryptoStream loCS = new CryptoStream(aoLicenseStream, ooICT,  CryptoStreamMode.Read);
			loCS.Read(lbaBuffers, 0, (int)aiBufferSize);
			loCS.Close();

			//Load the decrypted bytes into an XML Document.
			string msLicense = Encoding.UTF8.GetString(lbaBuffers);
			ooXmlLicenseDoc.LoadXml(msLicense);

			return ooXmlLicenseDoc;
		}

		/// <summary>
		/// Builds a one-element XML message carrying the licensed assembly name, the type and the
		/// value. It needs LicensedAssembly to be set first.
		/// </summary>
		public string PrepareMessage(string asType, string asValue)
		{
			XmlDocument xmlMessage = new XmlDocument();

			XmlNode ooRootNode = xmlMessage.AppendChild(xmlMessage.CreateElement(q.ccn));
			
			xmlMessage.DocumentElement.SetAttribute(q.cco, m_oLicensedAssembly.FullName);
			xmlMessage.DocumentElement.SetAttribute(q.ccp, asType);
			xmlMessage.DocumentElement.SetAttribute(q.ccj, asValue);

			return xmlMessage.DocumentElement.OuterXml;
		}

		/// <summary>
		/// Decides whether the file's document or the protected-storage copy becomes current. It
		/// chooses one of three paths, keyed on the attribute read by DoOverride, then the one read
		/// by IsExtension, then neither.
		/// </summary>
		private void ProcessProtectedStorage()
		{
			XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);

			// Nothing happens without a q.ccb element or when ReadFromStorage is false. In that
			// case storage is never created here.
			if (ooLicense != null && ReadFromStorage)
			{
				if (m_oProtectedStorage == null)
					m_oProtectedStorage = new pg(cy.akz(this));

				if (ooLicense.GetAttribute(q.ccq) == bool.TrueString)
				{
					bool bhOverrideLicense = false;
                    XmlDocument ooXmlLicenseDocProtectedStorage = m_oProtectedStorage.djr();

                    if (ooXmlLicenseDocProtectedStorage != null)
                    {
                        // Example: a file version of 3 against a stored version of 2 gives an
                        // override; equal versions keep the stored copy.
                        int liLicenseFileVersion = my.cgp(ooLicense.GetAttribute(q.cch), (int)0);

                        XmlElement ooLicnseProtectedStorage = (XmlElement)ooXmlLicenseDocProtectedStorage.SelectSingleNode(q.ccb);

                        int liProtectectedStorageVersion = my.cgp(ooLicnseProtectedStorage.GetAttribute(q.cch), (int)0);

                        bhOverrideLicense = liLicenseFileVersion > liProtectectedStorageVersion;
                    }
                    else
                        bhOverrideLicense = true;

					// On override, the flag is dropped before writing, so the stored copy no
					// longer carries it. A missing stored copy always takes this path, which keeps
					// the else branch from dereferencing null.
					if (bhOverrideLicense)
					{
						ooLicense.RemoveAttribute(q.ccq);
						
						Write();
					}
					else
					{
						// Keeping the stored copy still takes the q.ccs value from the file's
						// q.ccr element whenever both elements exist.
						XmlElement ooLicense1 = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccr);
						XmlElement ooLicense2 = (XmlElement) ooXmlLicenseDocProtectedStorage.SelectSingleNode(q.ccr);

						if (ooLicense1 != null && ooLicense2 != null)
							ooLicense2.SetAttribute(q.ccs, ooLicense1.GetAttribute(q.ccs));   //Number of Registered Users

						m_xmlLicenseDoc = ooXmlLicenseDocProtectedStorage;
						m_Validator.ccb(m_xmlLicenseDoc);
					}
				}
				else if (ooLicense.GetAttribute(q.cct) == bool.TrueString)
				{
					XmlDocument oxmlExtension = m_oProtectedStorage.djr();

					if (oxmlExtension != null)
					{
						m_iNewExtensionID = my.cgp(ooLicense.GetAttribute(q.ccu), (int) 0);
						XmlElement ooLicenseActivationO = (XmlElement) oxmlExtension.SelectSingleNode(q.ccb);
						m_iOldExtensionID = my.cgp(ooLicenseActivationO.GetAttribute(q.ccu), (int) 0);

						// Example: an extension ID of 3 in the file against 2 in storage applies
						// the extension; 2 against 2 simply adopts the stored copy.
						if (m_iNewExtensionID > m_iOldExtensionID)
						{
							// Each extension attribute is removed first, so one the new file omits
							// is cleared instead of kept from the old copy.
							foreach (string lbhExtensionAttribute in m_saExtensionAttributes)
							{
								ooLicenseActivationO.RemoveAttribute(lbhExtensionAttribute);

								if (ooLicense.HasAttribute(lbhExtensionAttribute))
									ooLicenseActivationO.SetAttribute(lbhExtensionAttribute, ooLicense.GetAttribute(lbhExtensionAttribute));
							}
                            
                            ooLicenseActivationO.SetAttribute(q.ccv, ooLicense.GetAttribute(q.ccv));   //ExtLicDateStart
							ooLicenseActivationO.SetAttribute(q.ccw, ooLicense.GetAttribute(q.ccw));   //ExtLicDateEnd

							// The q.cci attribute is removed from the stored element, and the new
							// extension ID is recorded so the same file is not applied twice.
							if (ooLicenseActivationO.HasAttribute(q.cci))   //UnlockKey
								ooLicenseActivationO.RemoveAttribute(q.cci);

							ooLicenseActivationO.SetAttribute(q.ccu, m_iNewExtensionID.ToString());   //ExtensionID

							XmlElement ooLicense1 = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccr);
							XmlElement ooLicense2 = (XmlElement) oxmlExtension.SelectSingleNode(q.ccr);

							if (ooLicense1 != null && ooLicense2 != null)
								ooLicense2.SetAttribute(q.ccs, ooLicense1.GetAttribute(q.ccs));   //Number of Registered Users
								
							XmlElement ooExtensionCustomSection = (XmlElement) oxmlExtension.SelectSingleNode(q.ccx);   //Custom values

							// File custom values are merged in: missing ones are imported whole,
							// and existing ones take only the q.cda and q.cdb flags from the file.
							foreach (XmlElement ooLicenseCustomValue in m_xmlLicenseDoc.SelectNodes(q.ccy))
							{
								string lbhCustomName = string.Format(q.ccz, ooLicenseCustomValue.GetAttribute(q.cci));

								XmlElement ooLicenseCustomValue2 = (XmlElement) oxmlExtension.SelectSingleNode(lbhCustomName);
								
								if (ooLicenseCustomValue2 == null)
									ooLicenseCustomValue2 = (XmlElement) ooExtensionCustomSection.AppendChild(oxmlExtension.ImportNode(ooLicenseCustomValue, true));
								else
								{
									ooLicenseCustomValue2.SetAttribute(q.cda, ooLicenseCustomValue.GetAttribute(q.cda));
									ooLicenseCustomValue2.SetAttribute(q.cdb, ooLicenseCustomValue.GetAttribute(q.cdb));
								}
							}

							// After the merge, values flagged by q.cda are blanked and values
							// flagged by q.cdb take the file's q.ccj value.
							foreach (XmlElement ooLicenseCustomValueProtected in oxmlExtension.SelectNodes(q.ccy))
							{
								if (ooLicenseCustomValueProtected.GetAttribute(q.cda) == bool.TrueString)
									ooLicenseCustomValueProtected.SetAttribute(q.ccj, string.Empty);	//Value

								if (ooLicenseCustomValueProtected.GetAttribute(q.cdb) == bool.TrueString)
								{
									string lbhXPath = string.Format(q.ccz, ooLicenseCustomValueProtected.GetAttribute(q.cci));
									XmlElement ooLicenseCustomValue = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(lbhXPath);
									
									if (ooLicenseCustomValue != null)
										ooLicenseCustomValueProtected.SetAttribute(q.ccj, ooLicenseCustomValue.GetAttribute(q.ccj));
								}
							}

							// The merged stored document becomes current and is written back.
							m_xmlLicenseDoc = oxmlExtension;
							m_Validator.ccb(m_xmlLicenseDoc);
							Write();
						}
						else
						{
							//Not Higher version of extension

							XmlElement ooLicense1 = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccr);
							XmlElement ooLicense2 = (XmlElement) oxmlExtension.SelectSingleNode(q.ccr);

							if (ooLicense1 != null && ooLicense2 != null)
								ooLicense2.SetAttribute(q.ccs, ooLicense1.GetAttribute(q.ccs));   //Number of Registered Users

							// No higher extension: the stored copy becomes current unwritten,
							// apart from q.ccs taken from the file.
							m_xmlLicenseDoc = oxmlExtension;
							m_Validator.ccb(m_xmlLicenseDoc);
						}
					}
					else
					{
						//No priorextension

						ooLicense.RemoveAttribute(q.cct);
						// Without a stored copy, the extension flag is dropped and the file
						// document is written as the first stored copy.
						Write();
					}
				}
				else
				{
					// The plain path needs the file and the stored copy to carry the same q.cgd
					// value on their q.ccr elements.
					XmlDocument msLocalDoc = m_oProtectedStorage.djr();

					if (msLocalDoc != null)
					{
						//have protected file
						string lbhLocalDocProductLicenseID = string.Empty;
						ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccr);
						if (ooLicense != null)
							lbhLocalDocProductLicenseID = ooLicense.GetAttribute(q.cgd);

						string lbhDocProductLicenseID = string.Empty;
						ooLicense = (XmlElement) msLocalDoc.SelectSingleNode(q.ccr);
						if (ooLicense != null)
							lbhDocProductLicenseID = ooLicense.GetAttribute(q.cgd);

						// On a mismatch, or when no stored copy exists, the file document stays
						// current and m_Validator.ccb(true) is called.
						if (lbhLocalDocProductLicenseID != lbhDocProductLicenseID)
						{   //ProductLicenseID
							//if they differ something is odd, licenses need to be re-bound
							m_Validator.ccb(true);
							return;
						}

						XmlElement ooLocalDocCustomerSection = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccr);
						XmlElement ooCustomerSection = (XmlElement) msLocalDoc.SelectSingleNode(q.ccr);

						if (ooLocalDocCustomerSection != null && ooCustomerSection != null)
							ooCustomerSection.SetAttribute(q.ccs, ooLocalDocCustomerSection.GetAttribute(q.ccs));   //Number of Registered Users

						// A matching stored copy becomes current, with only q.ccs carried over
						// from the file.
						m_xmlLicenseDoc = msLocalDoc;
						m_Validator.ccb(m_xmlLicenseDoc);
					}
					else
					{
						//FORCE VALIDATION:
						m_Validator.ccb(true);
					}
				}
			}
		}

		/// <summary>
		/// Removes the first element matching the name and writes. Nothing is written when no match
		/// exists.
		/// </summary>
		public void RemoveCustomValue(string asValueName)
		{
			if (m_xmlLicenseDoc != null)
			{
				string lbhPath = @"//License/Custom[@Name='{0}']";
				string lbhPath2 = string.Format(lbhPath, asValueName);

				XmlElement ooLicenseCustomValue = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(lbhPath2);
				if (ooLicenseCustomValue != null)
				{
					ooLicenseCustomValue.ParentNode.RemoveChild(ooLicenseCustomValue);
					Write();
				}
			}
		}

		/// <summary>
		/// Updates the first element matching the name, or appends a new q.cdc element under the
		/// q.ccx node, then calls Write().
		/// </summary>
		public void SetCustomValue(string asName, string asValue)
		{
			if (m_xmlLicenseDoc != null)
			{
				string lbhPath = @"//License/Custom[@Name='{0}']";
				string lbhPath2 = String.Format(lbhPath, asName);

				XmlElement ooLicenseCustomValue = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(lbhPath2);
				
				if (ooLicenseCustomValue == null)
				{
					XmlElement ooLicenseCustomSection = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccx);   //Custom values

					// A document without the q.ccx section cannot take new custom values.
					if (ooLicenseCustomSection == null)
						throw new XmlException("Cannot find Signature node");

					ooLicenseCustomValue = (XmlElement) ooLicenseCustomSection.AppendChild(m_xmlLicenseDoc.CreateElement(q.cdc));
					ooLicenseCustomValue.SetAttribute(q.cci, asName);
				}

				ooLicenseCustomValue.SetAttribute(q.ccj, asValue);

				Write();
			}
		}

		public void SetFeatureList(string asFeatureList)
		{
			m_Validator.dhd(asFeatureList);
		}

		/// <summary>
		/// Clears the extension attributes, marks the element as evaluation and sets the caller's
		/// rule attribute. ClearUnlockKeys then runs even when the q.ccb element is missing.
		/// </summary>
		public void SwitchToEvaluation(string asExpirationRule, string asExpirationValue)
		{
			XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);
			if (ooLicense != null)
			{
				foreach (string lbhAttribute in m_saExtensionAttributes)
					ooLicense.RemoveAttribute(lbhAttribute);

				ooLicense.SetAttribute(q.cdd, bool.TrueString); //Evaluation
				
				ooLicense.SetAttribute(asExpirationRule, asExpirationValue);
			}

			ClearUnlockKeys();
		}

		/// <summary>
		/// Returns true without contacting anything when there is no ActivationKey or when
		/// validation is not due. Otherwise it stamps the validation date and counts failures.
		/// </summary>
		public bool ValidateProductOnline(pi aoConfirmValidation, mx aoValidateProduct, ot aoParameters, out Exception toThrow)
		{
			bool llRetVal = true;

			toThrow = null;
			if (string.IsNullOrEmpty(ActivationKey))
				return llRetVal;
			else if ( !IsValidationRequired(aoParameters))
			{
				return llRetVal;
			}
            else
            {
                XmlElement loLicenseActivation = (XmlElement)m_xmlLicenseDoc.SelectSingleNode(q.ccb);
                toThrow = null;

                // A confirmation delegate that returns false counts as a failed validation without
                // calling aoValidateProduct.
                if (aoConfirmValidation != null && !aoConfirmValidation())
                    llRetVal = false;
                else
                {
                    // Retries up to cpa() times and stops at the first success. toThrow ends as
                    // null on success or holds the last failure.
                    for (int bhVirtualizationLayer = 0; bhVirtualizationLayer < aoParameters.cpa(); bhVirtualizationLayer++)
                    {
                        try
                        {
                            toThrow = null;
                            if (!aoValidateProduct(ProductID, ActivationKey))
                                toThrow = new Exception("fusilliers ere s'dre");
                        }
                        catch (Exception noe)
                        {
                            toThrow = noe;
                        }

                        if (toThrow == null)
                            break;
                    }

                    llRetVal = toThrow == null;
                }

                loLicenseActivation.SetAttribute(q.cno, this.Now.ToString(q.cnp)); //ValidationDate

                if (!llRetVal)
                {
                    // Example: with djh() at 3, failures one and two only bump the count and still
                    // return true; the third marks the element and applies the djg() action.
                    int liAttemptedValidations = my.cgp(loLicenseActivation.GetAttribute(q.cnq), 0) + 1;

                    loLicenseActivation.SetAttribute(q.cnq, liAttemptedValidations.ToString());

                    if (liAttemptedValidations >= aoParameters.djh())
                    {
                        loLicenseActivation.SetAttribute(q.ccj, bool.TrueString);    //Expired

                        // ThrowException writes before throwing so the count and mark persist.
                        // QuitProgram switches to evaluation and falls through to the final write.
                        switch (aoParameters.djg())
                        {
                            case jg.QuitProgram:
                                SwitchToEvaluation(aoParameters.djf(), aoParameters.coy());
                                break;
                            case jg.ThrowException:
                                Write();
                                throw toThrow;
                        }
                    }
                    else
                        llRetVal = true;
                }
                else
                {
                    // A success resets both the failure count and the mark.
                    loLicenseActivation.RemoveAttribute(q.cnq);
                    loLicenseActivation.RemoveAttribute(q.ccj);
                }

                Write();
                return llRetVal;
            }
		}

		/// <summary>
		/// Persists the current document only when storage exists; every mutating member relies on
		/// this.
		/// </summary>
		public void Write()
		{
			if (m_oProtectedStorage != null)
				m_oProtectedStorage.csa(m_xmlLicenseDoc);
		}

		/// <summary>
		/// Serializes the document, encrypts it with the same algorithm LoadXmlDocument uses, and
		/// writes it to aoStream.
		/// </summary>
		public void Write(Stream aoStream)
		{
			ICryptoTransform ooICT = GetSymmetricAlgorithm().CreateEncryptor();

			StringBuilder loSB = new StringBuilder();
			StringWriter loSW = new StringWriter(loSB);
			XmlTextWriter loXTW = new XmlTextWriter(loSW);
			m_xmlLicenseDoc.WriteTo(loXTW);

			byte[] msBytes = Encoding.UTF8.GetBytes(loSB.ToString());

			CryptoStream cs = new CryptoStream(aoStream, ooICT, CryptoStreamMode.Write);
			cs.Write(msBytes, 0, msBytes.Length);
			// FlushFinalBlock emits the padding. The CryptoStream is not closed, so aoStream stays
			// open for the caller.
			cs.FlushFinalBlock();
		}

		/// <summary>Holds the activation key for the license.</summary>
		public string ActivationKey
		{
			get { return m_Validator.ccb(); }
			set { m_Validator.ccc(value); }
		}

		/// <summary>Specifies the format of the Assembly Version attribute for the licensed assembly.</summary>
		/// <example>Major.Minor.Build.Revision, default value "1.0.*.*"</example>
		public string AssemblyVersionFormat
		{
			get
			{
				XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);
				if (ooLicense != null)
				{
					if (ooLicense.HasAttribute(q.cde))
						return ooLicense.GetAttribute(q.cde);
				}
				// Used when the element or the q.cde attribute is missing.
				return "1.0.*.*";
			}
		}

		/// <summary>
		/// Both accessors require m_Validator; the constructor always sets it before any caller can
		/// reach them.
		/// </summary>
		public Dictionary<string, Attribute> Attributes
		{
			get
			{
				if (m_Validator == null)
					throw new ArgumentException("Internal error, validator not assigned");

				return m_Validator.dhg();
			}
			set
			{
				if (m_Validator == null)
					throw new ArgumentException("Internal error, validator not assigned");

				m_Validator.ccb(value);
			}
		}

		/// <summary>
		/// The getter is false when the q.ccb element is missing. The setter then does nothing and
		/// does not call Write().
		/// </summary>
		public bool BindToPC
		{
			get
			{
				XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);
				if (ooLicense != null)
					return ooLicense.GetAttribute(q.cdf) == bool.TrueString;
				else
					return false;
			}
			set
			{
				XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);
				if (ooLicense != null)
					ooLicense.SetAttribute(q.cdf, value.ToString());
			}
		}

		public Assembly CallingAssembly
		{
			get { return m_oCallingAssembly; }
			// The field is assigned before the validator check, so it keeps the value even if the
			// check throws.
			set
			{
				m_oCallingAssembly = value;

				if (m_Validator == null)
					throw new ArgumentException("Internal error, validator not assigned");

				m_Validator.ccb(m_oCallingAssembly);
			}
		}

		public string CustomerID
		{
			get { return m_Validator.ccc(); }
		}

		/// <summary>
		/// Returns a detached copy of the q.ccb element; edits to it do not reach the license. It
		/// is null when the element is missing.
		/// </summary>
		public XmlElement CustomerInformation
		{
			get
			{
				XmlDocument ooXR = new XmlDocument();

				XmlElement ooLicenseCustomerSection = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);
				if (ooLicenseCustomerSection != null)
					ooXR.AppendChild(ooXR.ImportNode(ooLicenseCustomerSection, true));

				return ooXR.DocumentElement;
			}
		}

		public string CustomProfile
		{
			get { return m_Validator.ccd(); }
			set { m_Validator.ccd(value); }
		}

		public at CustomProfileMode
		{
			get { return m_Validator.dhi(); }
			set { m_Validator.ccb(value); }
		}

		/// <summary>
		/// Combines trial days with the expiration date and returns zero when neither applies.
		/// </summary>
		public TimeSpan DaysLeft
		{
			get
			{
				TimeSpan ooRetVal = new TimeSpan(0);
				XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);

				if (ooLicense == null)
					return ooRetVal;

				if (ooLicense.GetAttribute(q.cdh) != string.Empty)
				{
					int lbhTrialDays = 0;
					try { lbhTrialDays = int.Parse(ooLicense.GetAttribute(q.cdh)); }
					catch ( Exception ) { }

					if ( lbhTrialDays > 0 )
					{
						if ( ooLicense.HasAttribute(q.cie)) // "ActivatedDate"
						{
							DateTime ldActivatedDate = DateTime.Parse(ooLicense.GetAttribute(q.cie));
							TimeSpan loSinceActivated = Now - ldActivatedDate;
							TimeSpan loTrialDays = new TimeSpan(lbhTrialDays, 0, 0, 0);
							// Example: 30 trial days activated 10 days ago leave 20 days. Before
							// activation the full 30 are reported.
							ooRetVal = loTrialDays - loSinceActivated;
						}
						else
							ooRetVal = new TimeSpan(lbhTrialDays, 0, 0, 0);
					}
				}

				if (ooLicense.GetAttribute(q.cki) == string.Empty) // "ExpirationDate"
					return ooRetVal;

				TimeSpan loTillExpiration = DateTime.Parse(ooLicense.GetAttribute(q.cki)) - Now;

				// The trial remainder wins only when it is nonzero and no later than the
				// date-based remainder. Example: 20 days of trial against 45 days to expiry gives
				// 20.
				if (ooRetVal <= loTillExpiration && ooRetVal.Ticks != 0)
					return ooRetVal;

				return loTillExpiration;
			}
		}

		public bool DoForceValidation
		{
			get
			{
				// Requires the q.ccb element; reads the same attribute that ForceActivation sets.
				XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);
				return ooLicense.GetAttribute(q.ccj) == bool.TrueString;
			}
		}

		/// <summary>
		/// Defaults to true when the q.ccb element is missing.
		/// </summary>
		public bool DoOverride
		{
			get
			{
				bool llRetVal = true;

				XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);

				if (ooLicense != null)
					llRetVal = ooLicense.GetAttribute(q.ccq) == bool.TrueString;

				return llRetVal;
			}
		}

		public bool DoubleCheckUnlockKey
		{
			get { return m_bDoubleCheckUnlockKey; }
			set { m_bDoubleCheckUnlockKey = value; }
		}

		/// <summary>
		/// Returns null when neither attribute is present. A trial of 0 or less gives the current
		/// time, and an explicit expiration date overrides the trial result.
		/// </summary>
		public DateTime? ExpiryDate
		{
			get
			{
				DateTime? ooRetVal = null;

				XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);

				if ( ooLicense != null )
				{
					if (ooLicense.GetAttribute(q.cdh) != String.Empty )
					{
						double lbhTrialDays = my.cgp(ooLicense.GetAttribute(q.cdh),(double) 0);

						if ( lbhTrialDays > 0 )
						{
							if ( ooLicense.HasAttribute(q.cie))
								//ActivatedDate
								ooRetVal = DateTime.Parse(ooLicense.GetAttribute(q.cie)).AddDays(lbhTrialDays);
							else
								ooRetVal = DateTime.Now.AddDays(lbhTrialDays);
						}
						else
							ooRetVal = DateTime.Now;
					}

					if (ooLicense.GetAttribute(q.cki) != String.Empty) // "ExpirationDate"
						ooRetVal = DateTime.Parse(ooLicense.GetAttribute(q.cki));
				}

				return ooRetVal;
			}
		}

		/// <summary>
		/// Reports -1 when the element is missing.
		/// </summary>
		public int FloatingLicenseID
		{
			get
			{
				int liRetVal = -1;

				XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);
				if (ooLicense != null)
					liRetVal = my.cgp(ooLicense.GetAttribute(q.cdi),(int) -1);	//FSAId

				return liRetVal;
			}
		}

		public bool FLValidateActivationKey
		{
			get
			{
				XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);
				return ooLicense.GetAttribute(q.cdj) == bool.TrueString; // "ValidateActivationKey"
			}
		}

		public bool FLValidateActivationKeyOnline
		{
			get
			{
				XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);
				return ooLicense.GetAttribute(q.cdk) == bool.TrueString; //"ValidateActivationKeyOnline"
			}
		}

		public string FLWSAWSAddress
		{
			get
			{
				XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);
				return ooLicense.GetAttribute(q.cdl);
			}
		}

		/// <summary>
		/// int.MaxValue is passed with the attribute text.
		/// </summary>
		public int FLWSimultaneousRuns
		{
			get
			{
				XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);
				return my.cgp(ooLicense.GetAttribute(q.cdm),(int) int.MaxValue);	//MaximumUsers
			}
		}

		public string HardwareProfile
		{
			get
			{
				return m_Validator.cce();
			}
		}

		/// <summary>
		/// Enum.Parse throws when the attribute holds a name the enum lacks. A missing attribute
		/// gives Motherboard plus Processor.
		/// </summary>
		public HardwareToleranceLevel HardwareToleranceLevel
		{
			get
			{
				XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);
				if (ooLicense != null)
				{
					if (ooLicense.HasAttribute(q.cdn))
						return (HardwareToleranceLevel) Enum.Parse(typeof(HardwareToleranceLevel), ooLicense.GetAttribute(q.cdn));
				}

				return HardwareToleranceLevel.Motherboard | HardwareToleranceLevel.Processor;
			}
		}

		/// <summary>
		/// True when any one of the five expiry-related attributes is non-empty; IsExpired,
		/// IsFirstTime and ReadFromStorage depend on this.
		/// </summary>
		public bool HasExpiration
		{
			get
			{
				XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);
				if (ooLicense == null)
					return false;

				if (ooLicense.GetAttribute(q.cdh) != string.Empty || 
					ooLicense.GetAttribute(q.cki) != string.Empty ||
					ooLicense.GetAttribute(q.cdp) != string.Empty ||
					ooLicense.GetAttribute(q.cea) != string.Empty ||
					ooLicense.GetAttribute(q.ceb) != string.Empty )
				{
					return true;
				}
				else
					return false;
			}
		}

		/// <summary>
		/// Evaluation licenses that are not extensions never report a signature. Otherwise it needs
		/// a first-time, unbound license that is not in unlock-key mode.
		/// </summary>
		private bool HasSignature
		{
			get
			{
				if (IsEvaluation && !IsExtension)
					return (false);

				return IsFirstTime && !IsBound && !IsUnlockKeyMode;
			}
		}

		public cq InvalidValidator
		{
			get { return m_Validator.dhk(); }
		}

		/// <summary>
		/// Needs the q.cdr node. When the q.cds node also exists, the mode applies only at design
		/// time.
		/// </summary>
		public bool IsActivationKeyMode
		{
			get
			{
				XmlElement ooLicenseActivation = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.cdr);
				XmlElement ooLicenseActivationRT = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.cds);

				if (ooLicenseActivation == null)
					return false;

				if (ooLicenseActivationRT != null)
					return this.UsageMode == LicenseUsageMode.Designtime;

				return true;
			}
		}

		/// <summary>
		/// Binding needs both the BindToPC flag and a q.cdt node.
		/// </summary>
		public bool IsBound
		{
			get
			{
				if (!BindToPC)
					return false;

				XmlElement ooLicenseLocal = (XmlElement)m_xmlLicenseDoc.SelectSingleNode(q.cdt);

				return ooLicenseLocal != null;
			}
		}

		public bool IsEvaluation
		{
			get
			{
				bool llRetVal = false;
				XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);

				if (ooLicense != null)
					llRetVal = ooLicense.GetAttribute(q.cdd) == bool.TrueString; //Evaluation

				return llRetVal;
			}
		}

		/// <summary>
		/// Evaluates the checks in order, each able to overwrite the earlier result: the stored
		/// mark, a recorded time not earlier than now, trial days, the expiration date and trial
		/// runs.
		/// </summary>
		public bool IsExpired
		{
			get
			{
				if (!HasExpiration)
					return false;

				XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);

				bool llRetVal = ooLicense.GetAttribute(q.ccj) == bool.TrueString; // "Expired"

				// KeepExpired aside, a recorded q.cdu time at or after the current Now marks the
				// license as expired.
				if (!llRetVal && ooLicense.GetAttribute(q.cgh) != bool.TrueString) // "KeepExpired"
				{
					if (ooLicense.HasAttribute(q.cdu) && DateTime.Parse(ooLicense.GetAttribute(q.cdu)) >= Now)
						//LastUse
						llRetVal = true;
				}

				if (!llRetVal)
				{
					if (ooLicense.GetAttribute(q.cdh) != string.Empty)
					{
						int lbhTrialDays = my.cgp(ooLicense.GetAttribute(q.cdh),(int) 0);

						if ( lbhTrialDays > 0 )
						{
							// The first check of a trial stamps the activation date, so the trial
							// starts counting from that moment.
							if (!ooLicense.HasAttribute(q.cie)) //ActivatedDate
							{
								ooLicense.SetAttribute(q.cie, Now.ToString(q.cnp)); // "ActivatedDate",
								Write();
							}

							DateTime lbhActivationDate = DateTime.Parse(ooLicense.GetAttribute(q.cie));
							TimeSpan lbhSinceActivation = Now - lbhActivationDate;

							// Example: a 30-day trial is still usable at 30.0 days since
							// activation and expires at 30.1. A trial of 0 or less counts as
							// expired.
							if (lbhSinceActivation.TotalDays <= lbhTrialDays)
								llRetVal = false;		//continue using trial
							else
								llRetVal = true;		//stop using trial

							ooLicense.SetAttribute(q.cdu, Now.ToString(q.cnp)); //LastUse
							Write();
						}
						else
							llRetVal = true;
					}

					if (ooLicense.GetAttribute(q.cki) != string.Empty) //ExpirationDate
					{
						DateTime lbhExpirationDate = DateTime.Parse(ooLicense.GetAttribute(q.cki));

						if (Now <= lbhExpirationDate)
							llRetVal = false;
						else
							llRetVal = true;

						ooLicense.SetAttribute(q.cdu, Now.ToString(q.cnp)); //LastUse
						Write();
					}

					// Run counting starts at 1, and each passing check increments it. With 5 trial
					// runs, checks 1 through 5 pass and the sixth fails.
					if ( ooLicense.GetAttribute(q.cdp) != string.Empty )	//Checking out runs
					{
						int lbhTrialRuns = my.cgp(ooLicense.GetAttribute(q.cdp),(int)0);

						if ( lbhTrialRuns > 0 )
						{
							if ( !ooLicense.HasAttribute(q.cdv) )	//CurrentRuns
							{
								ooLicense.SetAttribute(q.cdv, "1");	//CurrentRuns
								Write();
							}

							int liCheckouts = int.Parse(ooLicense.GetAttribute(q.cdv));

							if ( liCheckouts <= lbhTrialRuns )
							{
								llRetVal = false;
								liCheckouts ++;
								ooLicense.SetAttribute(q.cdv, liCheckouts.ToString());
								Write();
							}
							else
								llRetVal = true;
						}
						else
							llRetVal = true;
					}
				}

				// Once expired, the mark is stored, so later checks stop at the first test.
				if (llRetVal)
				{
					ooLicense.SetAttribute(q.ccj, bool.TrueString);	//Expired
					Write();
				}

				return llRetVal;
			}
		}

		/// <summary>
		/// Defaults to true when the q.ccb element is missing.
		/// </summary>
		public bool IsExtension
		{
			get
			{
				bool llRetVal = true;

				XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);

				if (ooLicense != null)
					llRetVal = ooLicense.GetAttribute(q.cct) == bool.TrueString; // "IsExtension"

				return llRetVal;
			}
		}

		/// <summary>
		/// Licenses without expiry count as first-time. Otherwise they count when neither the
		/// activation date nor the run count exists, or whenever an expiration date is set.
		/// </summary>
		public bool IsFirstTime
		{
			get
			{
				bool bhHasExpiration = HasExpiration;

				if ( !bhHasExpiration )
					return true;

				XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);

				if ( bhHasExpiration )
				{
					return (!ooLicense.HasAttribute(q.cie) && !ooLicense.HasAttribute(q.cdv)) || ooLicense.HasAttribute(q.cki);
				}
				else
					return false;
			}
		}

		/// <summary>
		/// Requires the q.ccb element; any of the four attributes makes the constructor reject the
		/// license.
		/// </summary>
		private bool IsFLWSBasedLicense
		{
			get
			{
				XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);

				if (ooLicense.HasAttribute(q.cdm) || ooLicense.HasAttribute(q.cdj) || ooLicense.HasAttribute(q.cdk) || ooLicense.HasAttribute(q.cdl))    //MaximumUsers, ValidateActivationKey, ValidateActivationKeyOnline, AWSAddress
					return true;
				else
					return false;
			}
		}

		public bool IsMethodAllowed
		{
			get { return m_Validator.dhm(); }
		}

		/// <summary>
		/// False when the q.ccb element is missing or q.cdw is empty; only then does Now use the
		/// local clock directly.
		/// </summary>
		private bool IsNTPConfigured
		{
			get
			{
				XmlElement ooLicenseActivation = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);

				if (ooLicenseActivation == null)
					return false;

				return (ooLicenseActivation.GetAttribute(q.cdw) != string.Empty);	//NTPTimeServers
			}
		}

		public bool IsUnlockKeyMode
		{
			get
			{
				XmlElement ooLicense = (XmlElement)m_xmlLicenseDoc.SelectSingleNode(q.cdx);  //UnlockKey

				return ooLicense != null;
			}
		}

		/// <summary>
		/// False rather than throwing when no validator exists.
		/// </summary>
		public bool IsValid
		{
			get
			{
				bool llRetVal = false;

				if (m_Validator != null)
					llRetVal = m_Validator.dho();

				return llRetVal;
			}
		}

		public bool IsWebApplication
		{
			get
			{
				return false;
			}
		}

		public Assembly LicensedAssembly
		{
			get
			{
				return m_oLicensedAssembly;
			}
			set
			{
				m_oLicensedAssembly = value;

				if (m_Validator == null)
					throw new ArgumentException("Internal error, validator not assigned");

				m_Validator.ccc(m_oLicensedAssembly);
			}
		}

		public string LicenseID
		{
			get { return m_Validator.ccf(); }
		}

		/// <summary>Gets the the license key.</summary>
		/// <value>The license key</value>
		public override string LicenseKey
		{
			// Fixed string, independent of the loaded document.
			get	{ return "Kestrel"; }
		}

		public cl LicenseKeyProvider
		{
			get { return m_oLicenseKeyProvider; }
		}

		public string LicenseName
		{
			get
			{
				string lbhRetVal = string.Empty;

				XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccr);
				if (ooLicense != null)
					lbhRetVal = ooLicense.GetAttribute(q.cdz);

				return lbhRetVal;
			}
		}

		public int NewExtensionID
		{
			get { return m_iNewExtensionID; }
		}

		/// <summary>
		/// Asks each comma-separated server in turn and returns the first answer, falling back to
		/// local time when all fail.
		/// </summary>
		public DateTime Now
		{
			get
			{
				DateTime ldNow = DateTime.Now;

				if (IsNTPConfigured)
				{
					XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);

					string lbhNTPTimeServers = ooLicense.GetAttribute(q.cdw); //NTPTimeServers

					foreach (string oTimeServer in lbhNTPTimeServers.Split(','))
					{
						mq ooNTP = new mq(oTimeServer);

						try
						{
							ooNTP.cga();
							ldNow = ooNTP.dig();

							return ldNow;
						}
						catch
						{
							// Example: with two servers where the first fails, the getter waits
							// 100 ms and then asks the second.
							System.Threading.Thread.Sleep(100);
						}
					}
				}

				return ldNow;
			}
		}

		public int OldExtensionID
		{
			get { return m_iOldExtensionID; }
		}

		public string ProductEdition
		{
			get { return m_Validator.ccg(); }
		}

		public string ProductID
		{
			get { return m_Validator.cch(); }
		}

		/// <summary>
		/// -1 when the q.ccr element is missing; the q.cgd attribute is also what
		/// ProcessProtectedStorage compares.
		/// </summary>
		public int ProductLicenseID
		{
			get
			{
				int liRetVal = -1;

				XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccr);
				if (ooLicense != null)
					liRetVal = my.cgp(ooLicense.GetAttribute(q.cgd),(int)-1); // "ProductLicenseID"

				return liRetVal;
			}
		}

        public static Exception ProtectedStorageInitException
        {
            get { return cy.akz(); }
        }

		/// <summary>
		/// Storage is used for expiring licenses, for key modes that may write, for updatable
		/// custom values, or when bound to the PC.
		/// </summary>
		private bool ReadFromStorage
		{
			get
			{
				if (HasExpiration) 
					return true;
				if ((IsUnlockKeyMode || IsActivationKeyMode) && WriteKey)
					return true;
				if (UpdatableCustomValues)
					return true;
				return BindToPC;
			}
		}

		private bool RewriteRegistry
		{
			get
			{
				return ! IsBound;
			}
		}

		/// <summary>
		/// Returns -1 when there is no element or no positive run limit, and otherwise the limit
		/// minus the stored count.
		/// </summary>
		public int RunsLeft
		{
			get
			{
				int liRetVal = -1;

				XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);

				if (ooLicense == null)
					return liRetVal;

				if (ooLicense.GetAttribute(q.cdp) == string.Empty) // "TrialRuns")
					return liRetVal;

				int lbhTrialRuns = 0;
				try { lbhTrialRuns = int.Parse(ooLicense.GetAttribute(q.cdp)); } // "TrialRuns"
				catch (Exception) { }

				if (lbhTrialRuns <= 0)
					return liRetVal;

				if (ooLicense.HasAttribute(q.cdv))
				{
					int liCheckouts = int.Parse(ooLicense.GetAttribute(q.cdv)); // "CurrentRuns"
					return lbhTrialRuns - liCheckouts;
				}

				return lbhTrialRuns;
			}
		}

		public int ServiceIndex
		{
			get { return m_oLicenseKeyProvider.ServiceIndex; }
		}

		/// <summary>
		/// A positive day count counts from activation or from the current time; an explicit q.ceb
		/// date overrides it.
		/// </summary>
		public DateTime? SubscriptionDate
		{
			get
			{
				DateTime? ooRetVal = null;

				XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);
				if (ooLicense != null)
				{
					if (ooLicense.GetAttribute(q.cea) != string.Empty) // "SubscriptionDays"
					{
						double lbhSubscriptionDays = my.cgp(ooLicense.GetAttribute(q.cea),(double) 0); // "SubscriptionDays"

						if ( lbhSubscriptionDays > 0 )
						{
							if ( ooLicense.HasAttribute(q.cie) ) // "ActivatedDate"
								ooRetVal = DateTime.Parse(ooLicense.GetAttribute(q.cie)).AddDays(lbhSubscriptionDays);
							else
								ooRetVal = DateTime.Now.AddDays(lbhSubscriptionDays);
						}
						else
							ooRetVal = DateTime.Now;
					}

					if (ooLicense.GetAttribute(q.ceb) != string.Empty) // "SubscriptionDate"
						ooRetVal = DateTime.Parse(ooLicense.GetAttribute(q.ceb));
				}

				return ooRetVal;
			}
		}

		/// <summary>
		/// Same scheme as DaysLeft, except an explicit q.ceb date always replaces the day-count
		/// result.
		/// </summary>
		public TimeSpan SubscriptionDaysLeft
		{
			get
			{
				TimeSpan ooRetVal = new TimeSpan(0);

				XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);

				if (ooLicense != null)
				{
					if (ooLicense.GetAttribute(q.cea) != string.Empty) // "SubscriptionDays"
					{
						int lbhTrialDays = 0;
						try { lbhTrialDays = int.Parse(ooLicense.GetAttribute(q.cea)); } // "SubscriptionDays"
						catch ( Exception ) { }

						if ( lbhTrialDays > 0 )
						{
							if ( ooLicense.HasAttribute(q.cie)) // "ActivatedDate"
							{
								DateTime ldActivatedDate = DateTime.Parse(ooLicense.GetAttribute(q.cie));
								TimeSpan loSinceActivated = Now - ldActivatedDate;
								TimeSpan loTrialDays = new TimeSpan(lbhTrialDays * 24, 0, 0);
								ooRetVal = loTrialDays - loSinceActivated;
							}
							else
								ooRetVal = new TimeSpan(lbhTrialDays * 24, 0, 0);
						}
					}

					if (ooLicense.GetAttribute(q.ceb) != string.Empty) // "SubscriptionDate"
						ooRetVal = DateTime.Parse(ooLicense.GetAttribute(q.ceb)) - Now;
				}

				return ooRetVal;
			}
		}

		public string SystemInfo
		{
			get { return m_Validator.cci(); }
		}

		/// <summary>
		/// Created only when both address and port attributes exist; otherwise it stays null and is
		/// rechecked on each read.
		/// </summary>
		public je UdpSocket
		{
			get
			{
				if (this.m_oSocket == null)
				{
					XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);

					if (ooLicense != null && ooLicense.HasAttribute("ValidationIPAddress") && ooLicense.HasAttribute("ValidationPort") )
						this.m_oSocket = new je(ooLicense.GetAttribute("ValidationIPAddress"), my.cgp(ooLicense.GetAttribute("ValidationPort"),(int) 15454));
				}

				return this.m_oSocket;
			}
		}

		public string UnlockKey
		{
			get { return m_Validator.ccj(); }
			set { m_Validator.cce(value); }
		}

		/// <summary>
		/// 1 when the element is missing; otherwise the q.ced text is passed to my.cgp with 1.
		/// </summary>
		public int UnlockKeyMode
		{
			get
			{
				int bhRetVal = 1;
				XmlElement ooLicense = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);

				if (ooLicense != null)
					bhRetVal = my.cgp(ooLicense.GetAttribute(q.ced),(int) 1); // "UnlockKeyMode"
				return bhRetVal;
			}
		}

		public bool UpdatableCustomValues
		{
			get
			{
				XmlElement ooLicenseActivation = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);

				if ( ooLicenseActivation != null )
					return ooLicenseActivation.GetAttribute(q.cee) == bool.TrueString; // "UpdatableCustomValues"
				return false;
			}
		}

        /// <summary>
        /// Returns the usage mode of the instance of the licensed component.
        /// </summary>
		public LicenseUsageMode UsageMode
		{
			get { return usageMode; }
		}

		public bool UseMachineKeyStore
		{
			get { return m_oLicenseKeyProvider.UseMachineKeyStore; }
		}

		public string UserData
		{
			get { return m_Validator.cck(); }
		}

		/// <summary>
		/// True when the q.ccb element is missing. Otherwise it needs the q.cef flag, or the q.ceh
		/// flag at design time.
		/// </summary>
		public bool WriteKey
		{
			get
			{
				bool bhRetVal = true;

				XmlElement ooLicenseActivation = (XmlElement) m_xmlLicenseDoc.SelectSingleNode(q.ccb);

				if (ooLicenseActivation != null)
				{
					bhRetVal = ooLicenseActivation.GetAttribute(q.cef) == bool.TrueString;	//WriteKey

                    if (!bhRetVal)
                        bhRetVal = ooLicenseActivation.GetAttribute(q.ceh) == bool.TrueString && UsageMode == LicenseUsageMode.Designtime;
				}

				return bhRetVal;
			}
		}
	}
}

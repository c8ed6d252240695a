/*
 * Checks email addresses against a case-insensitive regular expression, and flags role-based
 * addresses by a case-insensitive prefix match on RoleBasedEMails; both methods throw
 * ArgumentNullException for null or empty input.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace cytaRia {
	internal static class EMailValidator {
		/// <summary>
		/// Pattern used to check the format of an email address.
		/// </summary>
		private const string EMAIL_VALIDATION_PATTERN =
@"^(?!\.)(""([^""\r\\]|\\[""\r\\])*""|" +
@"([-a-z0-9!#$%&'*+/=?^_`{|}~]|(?<!\.)\.)*)(?<!\.)" +
@"@[a-z0-9][\w\.-]*[a-z0-9]\.[a-z][a-z\.]*[a-z]$";

		public static bool IsValid(string email) {
			if (String.IsNullOrEmpty(email)) {
				throw new ArgumentNullException("email");
			}

			// A new Regex is built on every call. The domain part needs at least two characters, a
			// dot and two more letters, for example "ab.cd".
			Regex regex = new Regex(EMAIL_VALIDATION_PATTERN, RegexOptions.IgnoreCase);
			// The unquoted local part may match zero characters, so "@ab.cd" passes the pattern;
			// the first-character test rejects it.
			return regex.IsMatch(email) && email[0] != '@';
		}

		#region RFC2142 Role-based accounts

		/// <summary>
		/// Role-based emails. Any other similar email is also considered role-based if it starts with one of
		/// these.
		/// </summary>
		public static readonly ICollection<string> RoleBasedEMails = new[] {
			"info@",
			"help@",
			"admin@",
			"biz@",
			"bizdev@",
			"support@",
			"faq@",
			"customerservice@",
			"press@",
			"sales@",
			"webmaster@",
			"abuse@",
			"postmaster@",
			"editor@",
			"hostmaster@",
			"investorrelations@",
			"jobs@",
			"marketing@",
			"media@",
			"noc@",
			"remove@",
			"request@",
			"root@",
			"security@",
			"spam@",
			"subscribe@",
			"usenet@",
			"users@",
			"uucp@",
			"www@",
			"news@",
			"enquiries@",
			"service@",
			"advertising@",
			"marketing@",
			"finance@",
			"accounting@",
			"billing@",
			"legal@",
			"jobs@",
			"hr@",
			"service@",
			"investors@",
			"board@",
			"ventas@",
		};

		public static bool IsRoleBased(string email) {
			if (String.IsNullOrEmpty(email)) {
				throw new ArgumentNullException("email");
			}

			foreach (var eMail in RoleBasedEMails) {
				if (email.StartsWith(eMail, StringComparison.InvariantCultureIgnoreCase)) {
					return true;
				}
			}
			return false;
		}

		#endregion

	}
}

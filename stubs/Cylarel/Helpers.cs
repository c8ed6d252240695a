// Stand-in for the licensing library's obfuscated helpers, not in the tree: the string constants (q:
// XPath expressions, attribute and element names, formats), the parse and resource helpers (my) and the
// start-up of its runtime (cz). The constants' text is hidden and not decoded: each is a stable key, its
// own name. No licence is embedded in any assembly here, so the resource lookups find none.
namespace Cylarel.Licensing
{
	using System.Globalization;
	using System.IO;
	using System.Reflection;

	internal static class q
	{
		internal const string
			ccb = nameof(ccb), ccc = nameof(ccc), ccd = nameof(ccd), cce = nameof(cce), ccf = nameof(ccf), ccg = nameof(ccg),
			cch = nameof(cch), cci = nameof(cci), ccj = nameof(ccj), cck = nameof(cck), ccl = nameof(ccl), ccm = nameof(ccm),
			ccn = nameof(ccn), cco = nameof(cco), ccp = nameof(ccp), ccq = nameof(ccq), ccr = nameof(ccr), ccs = nameof(ccs),
			cct = nameof(cct), ccu = nameof(ccu), ccv = nameof(ccv), ccw = nameof(ccw), ccx = nameof(ccx), ccy = nameof(ccy),
			ccz = nameof(ccz), cda = nameof(cda), cdb = nameof(cdb), cdc = nameof(cdc), cdd = nameof(cdd), cde = nameof(cde),
			cdf = nameof(cdf), cdh = nameof(cdh), cdi = nameof(cdi), cdj = nameof(cdj), cdk = nameof(cdk), cdl = nameof(cdl),
			cdm = nameof(cdm), cdn = nameof(cdn), cdp = nameof(cdp), cdr = nameof(cdr), cds = nameof(cds), cdt = nameof(cdt),
			cdu = nameof(cdu), cdv = nameof(cdv), cdw = nameof(cdw), cdx = nameof(cdx), cdz = nameof(cdz), cea = nameof(cea),
			ceb = nameof(ceb), ced = nameof(ced), cee = nameof(cee), cef = nameof(cef), ceh = nameof(ceh), cgd = nameof(cgd),
			cgh = nameof(cgh), cie = nameof(cie), cki = nameof(cki), cno = nameof(cno), cnp = nameof(cnp), cnq = nameof(cnq);
	}

	internal static class my
	{
		internal static Stream cgp(string asResourceName, bool abFlag) { return null; }
		internal static Stream cgp(Assembly aoAssembly, string asResourceName) { return null; }

		internal static int cgp(string asValue, int aiDefault)
		{
			int liValue;
			return int.TryParse(asValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out liValue) ? liValue : aiDefault;
		}

		internal static double cgp(string asValue, double adDefault)
		{
			double ldValue;
			return double.TryParse(asValue, NumberStyles.Float, CultureInfo.InvariantCulture, out ldValue) ? ldValue : adDefault;
		}
	}

	internal static class cz
	{
		internal static void alb() { }
	}
}

/*
 * Classifies a device by its hostname and picks the update-file prefix for each kind of
 * controller. It also records, once at startup, whether the path separator is '/'. GetController
 * uppercases the name and tests prefixes in a fixed order, where the first match wins. It then
 * tries the four HostNameIs helpers before falling back to Other. Its result can be passed to
 * GetUpdatePrefix.
 */
using System;

namespace LANRERO.Infrastructure
{
    public static class Common
    {
        /// <summary>
        /// Set only by the static constructor, so its value is fixed for the life of the process.
        /// </summary>
        public static bool LinuxPlatform { get; private set; }

        /// <summary>
        /// Any platform whose directory separator is '/' is reported as Linux here.
        /// </summary>
        static Common()
        {
            // System.IO.Path also handles other platforms than Windows:
            LinuxPlatform = System.IO.Path.DirectorySeparatorChar == '/'; 
        }

        public static Controller GetController(string hostname)
        {
            // Null or empty names give Other instead of throwing on ToUpper.
            if (string.IsNullOrEmpty(hostname))
                return Controller.Other;

            // Uppercasing once makes every prefix test below case-insensitive, e.g. "rpi-hall"
            // becomes "RPI-HALL" and maps to Raspberry.
            string pc = hostname.ToUpper();

            // try to detect the controller
            if (pc.StartsWith("RPI") || pc.StartsWith("BERT16"))
                return Controller.Raspberry;

            if (pc.StartsWith("IWC"))
                return Controller.Raspberry;

            if (pc.StartsWith("BERT") || pc.StartsWith("CIO") || pc.StartsWith("UVC") || pc.StartsWith("MECIO"))
                return Controller.MECIO;

            if (pc.StartsWith("RHEA"))
                return Controller.MECIO;

            if (pc.StartsWith("DIONE"))
                return Controller.Dione;

            if (pc.StartsWith("DION2"))
                return Controller.Dion2;

            if (pc.StartsWith("PFC"))
                return Controller.PFC2;

            if (pc.StartsWith("SRC"))
                return Controller.SRC;

            if (pc.StartsWith("FC"))
                return Controller.futusController;

            if (pc.StartsWith("WIN") || pc.StartsWith("NER"))
                return Controller.CX9020;

            if (pc.StartsWith("R02"))
                return Controller.R02;

            if (pc.StartsWith("AIO"))
                return Controller.AdinoIO;

            if (pc.StartsWith("CLF"))
                return Controller.CLF;

            if (pc.StartsWith("AXC"))
                return Controller.AXCF2152;

            if (pc.StartsWith("AXV"))
                return Controller.AXVF2152;

            if (pc.StartsWith("OA20"))
                return Controller.A20MICRO;

            if (pc.StartsWith("OA22"))
                return Controller.A20MICR2;

            if (pc.StartsWith("D+H"))
                return Controller.DundH;

            if (pc.StartsWith("ROOMI"))
                return Controller.Roomi;

			// The helpers take the original hostname and uppercase it themselves, so they also
			// work when called directly.
			if (HostNameIsMM3(hostname))
				return Controller.MM3;

			if (HostNameIsEOS(hostname))
				return Controller.EOS;

			if (HostNameIsW4C(hostname))
				return Controller.W4C;

			if (HostNameIsDCK(hostname))
				return Controller.DCK;

			return Controller.Other;
        }

		public static bool HostNameIsMM3(string hostname)
		{
			if (string.IsNullOrEmpty(hostname))
				return false;

			if (hostname.ToUpper().StartsWith("MM3"))
				return true;

			// Unlike the prefix test, this is an exact, case-sensitive comparison, so
			// "MECSAMPLEHOST" does not match.
			return hostname == "mecSampleHost";
		}

		public static bool HostNameIsDCK(string hostname)
		{
			return !String.IsNullOrEmpty(hostname) && hostname.ToUpper().StartsWith("DCK");
		}

		public static bool HostNameIsEOS(string hostname)
		{
			return !String.IsNullOrEmpty(hostname) && hostname.ToUpper().StartsWith("EOS");
		}

		public static bool HostNameIsW4C(string hostname)
		{
			return !String.IsNullOrEmpty(hostname) && hostname.ToUpper().StartsWith("W4C");
		}

        /// <summary>
        /// Indicates the correct prefix of an update file
        /// </summary>
        public static string GetUpdatePrefix(Controller controller)
        {
            // Several controllers share a prefix, e.g. MM3, EOS, W4C and DCK all give "mm3". Any
            // value without a case, including SRC, DundH and Roomi, which GetController can
            // return, gives an empty string.
            switch (controller)
            {
                case Controller.AdinoIO: return "andino";
                case Controller.CLF: return "clf";
                case Controller.CX5120: return "windows";
                case Controller.CX8190: return "windows";
                case Controller.CX9020: return "windows";
                case Controller.R02: return "eap";
                case Controller.futusController: return "futusserie";
                case Controller.Dione: return "dione";
                case Controller.Dion2: return "dion2";
                case Controller.MECIO: return "mec";
                case Controller.IWattController: return "iwc";
                case Controller.AXCF1152: return "axc";
                case Controller.AXCF2152: return "axc";
                case Controller.AXVF1152: return "axv";
                case Controller.AXVF2152: return "axv";
                case Controller.Raspberry: return "raspberry";
                case Controller.PFC1: return "pfc";
                case Controller.PFC2: return "pfc";
                case Controller.Windows: return "windows";
                case Controller.A20MICR2: return "oa22";
                case Controller.A20MICRO: return "oa20";
                case Controller.A20LIME2: return "oa20";
                case Controller.MM3: return "mm3";
                case Controller.EOS: return "mm3";
                case Controller.W4C: return "mm3";
                case Controller.DCK: return "mm3";
                default: return "";
            }
        }
	}

	/// <summary>
	/// Values are numbered from 0 in declaration order. The last two names are aliases holding the
	/// same values as AXCF1152 and AXCF2152, so GetUpdatePrefix returns "axc" for them too.
	/// </summary>
	public enum Controller { Other, CX5120, CX8190, CX9020, R02, futusController, Dione, MECIO, AXCF1152, AXCF2152, Raspberry, PFC1, PFC2, Windows, A20MICRO, A20LIME2, IWattController, Dion2, A20MICR2, AdinoIO, SRC, DundH, Roomi, AXVF1152, AXVF2152, MM3, CLF, EOS, W4C, DCK, DOCKER, OlimexA13150, OlimexA13150Lobi, OlimexA17080, OlimexA20Quad, OlimexA20WlanP1, OlimexA20_Espresso, OlimexA20_HDMI, OblerioController750, OblerioController750830, AasyControllerXVii, AtlasDeltaV, WindowsController, Win32, Notebook, MyIndustryPC, AaeonDr120, Atlas, Beslan, INTAelectronicsEbox, MadesTablet, Fastwel, Enersens, IndraLogicXA21, IndraLogicXA35, AasyControllerMx = AXCF1152, AasyControllerXii = AXCF2152 }
}

/*
 * A list of ISupportedApplets entries that also stores a PKCS11 default applet definition string.
 */
using System.Collections.Generic;
using SmartCardInfo;

namespace HSSmartCardRegistryXML
{
	public class AppletDefinitions : List<ISupportedApplets>
	{
		public string PKCS11DefaultAppletDefinition { 
			get => _p11Default; 
			set => _p11Default = value; 
		}

		/// <summary>
		/// Starts empty; the setter stores any value unchanged, including null.
		/// </summary>
		protected string _p11Default = string.Empty;

		public AppletDefinitions()
		{
		}
	}
}

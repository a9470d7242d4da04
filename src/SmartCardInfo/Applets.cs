using System;
using System.Collections.Generic;

namespace SmartCardInfo
{
    /// <summary>
    /// The key sizes an applet supports; the registry XML gives them as integers.
    /// </summary>
    [Flags]
    public enum KeySizes
    {
        RSA1024 = 1,
        RSA2048 = 2,
        RSA4096 = 4,
        ECC256 = 8,
    }

    /// <summary>
    /// One applet of a smart card.
    /// </summary>
    public interface IAppletInfo
    {
        /// <summary>
        /// The ID of the applet.
        /// </summary>
        int AppletID { get; }

        /// <summary>
        /// The name of the applet.
        /// </summary>
        string AppletName { get; }

        /// <summary>
        /// The key sizes the applet supports.
        /// </summary>
        KeySizes KeySizes { get; }

        /// <summary>
        /// The number of certificates the applet holds at most.
        /// </summary>
        int MaxCertificates { get; }
    }

    /// <summary>
    /// One applet of a smart card as the registry XML gives it.
    /// </summary>
    public class SCardApplet : IAppletInfo
    {
        /// <summary>
        /// Creates the applet from its ID, name, key sizes and maximum number of certificates.
        /// </summary>
        /// <param name="appletID"></param>
        /// <param name="appletName"></param>
        /// <param name="keySizes"></param>
        /// <param name="maxCertificates"></param>
        public SCardApplet(int appletID, string appletName, KeySizes keySizes, int maxCertificates)
        {
            AppletID = appletID;
            AppletName = appletName;
            KeySizes = keySizes;
            MaxCertificates = maxCertificates;
        }

        public int AppletID { get; }
        public string AppletName { get; }
        public KeySizes KeySizes { get; }
        public int MaxCertificates { get; }
    }

    /// <summary>
    /// A set of applets that a smart card offers together (one applet definition).
    /// </summary>
    public interface ISupportedApplets
    {
        /// <summary>
        /// The applets of the definition.
        /// </summary>
        List<IAppletInfo> Applets { get; }
    }

    /// <summary>
    /// The base of an applet definition; a subclass sets its list of applets.
    /// </summary>
    public class SCardAssociatedApplets : ISupportedApplets
    {
        /// <summary>
        /// lock guard for each data thats protected
        /// </summary>
        protected readonly object _guard = new object();

        protected List<IAppletInfo> _applets;

        /// <summary>
        /// The applets of the definition.
        /// </summary>
        public List<IAppletInfo> Applets
        {
            get
            {
                lock (_guard)
                {
                    return this._applets;
                }
            }
            protected set
            {
                lock (_guard)
                {
                    this._applets = value;
                }
            }
        }
    }
}

using NLog;
using SmartCardPlatformConfig;

namespace SmartCardInfo
{
    /// <summary>
    /// Writes the details of smart card entries and DLL entries to the log, at Info level.
    /// </summary>
    public static class DumpDetails
    {
        /// <summary>
        /// Logs the card's fields, the ATRs of its interfaces, its associations and the applets of its active applet definition.
        /// </summary>
        /// <param name="scInfo"></param>
        public static void DumpSCardInfo(SCardInfo scInfo)
        {
            Logger logger = LogManager.GetCurrentClassLogger();
            logger.Info($"Smart Card '{scInfo.UniqueId}': Category {scInfo.Category}, Manufacturer '{scInfo.Manfacturer}', Card Series '{scInfo.CardSeriesString}' ({scInfo.CardSeriesDesc}), Preferred Provider Type {scInfo.PreferredProviderType}");
            logger.Info($"  Serial range '{scInfo.SerialStart}' to '{scInfo.SerialEnd}', Custom Information: {(scInfo.HasCustomInformation ? scInfo.CustomInformation : "none")}");

            if (scInfo.CardInterfaces?.Interfaces != null)
            {
                foreach (ICardInterface cardInterface in scInfo.CardInterfaces.Interfaces)
                {
                    logger.Info($"  ATR {cardInterface.ATR}");
                }
            }

            if (scInfo.Associations != null)
            {
                foreach (var association in scInfo.Associations)
                {
                    logger.Info($"  Association {association.ProviderType} -> '{association.AssociationID}'");
                }
            }

            if (scInfo.CardFeatures?.ActiveAppletDefinition?.Applets != null)
            {
                foreach (IAppletInfo applet in scInfo.CardFeatures.ActiveAppletDefinition.Applets)
                {
                    logger.Info($"  Applet {applet.AppletID} '{applet.AppletName}', Key Sizes {applet.KeySizes}, Max Certificates {applet.MaxCertificates}");
                }
            }
        }

        /// <summary>
        /// Logs the entry's container name, unique ID, provider type, DLL path, class name and settings, or that there is no entry.
        /// </summary>
        /// <param name="dllEntry"></param>
        public static void DumpSmartCardDLLEntry(SmartCardDLLEntry dllEntry)
        {
            Logger logger = LogManager.GetCurrentClassLogger();
            if (dllEntry == null)
            {
                logger.Info("No Smart Card DLL entry.");
                return;
            }

            logger.Info($"Smart Card DLL entry '{dllEntry.UniqueID}' in '{dllEntry.ParentContainer?.UniqueName}': Provider Type {dllEntry.ProviderType}, DLL Path '{dllEntry.DLLPath}', Class Name '{dllEntry.ClassName}'");

            if (dllEntry.Settings != null)
            {
                foreach (var setting in dllEntry.Settings)
                {
                    logger.Info($"  Setting {setting.Key} = {setting.Value}");
                }
            }
        }
    }
}

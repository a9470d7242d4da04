/*
 * Reads the registry XML file named by the first argument and, optionally, an ATR mode from the
 * second. It routes all log levels to the console, registers the mode callback and initializes the
 * registry with two host callbacks that only print a line and return OK. On success it dumps every
 * ATR entry, then uninitializes and returns 0; bad usage or a failed initialization returns 1.
 */
using System;
using HSSmartCardRegistryXML;
using HSUtils;
using HSWinSCard;
using NLog;
using NLog.Config;
using NLog.Targets;
using SmartCardAccessProviders;
using SmartCardInfo;
using SmartCardPlatformConfig;

namespace SmartCardRegistryExample
{
    /// <summary>
    /// Loads a smart card registry as the middleware host does, then dumps each card's details and its
    /// preferred CertCommonPIV DLL entry. Usage: SmartCardRegistryExample registry.xml [ATRMode]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: SmartCardRegistryExample <registry.xml> [ATRMode]");
                return 1;
            }

            // Logging is configured before any registry call so that library log output of every
            // level reaches the console.
            var config = new LoggingConfiguration();
            config.AddRuleForAllLevels(new ConsoleTarget("console") { Layout = "${level:uppercase=true} ${message}" });
            LogManager.Configuration = config;

            // Enum.Parse is case-sensitive and throws on an unknown name; for example, "XPA81"
            // gives ATRMode.XPA81, and no argument gives Unknown.
            ATRMode activeATRMode = args.Length > 1 ? args[1].ToEnum<ATRMode>() : ATRMode.Unknown;
            // The lambda captures the local, so each call returns the mode parsed above.
            SmartCardConfigXMLUtils.OnGetActiveATRMode = () => activeATRMode;

            CommonReturnCode commonReturnCode = SmartCardConfigXMLUtils.initializeSmartCardRegistry(args[0], SmartCardConfigOptions.XMLFILEPATH, SCardInterfaceProviderType.CERTCOMMONPIV,
                registry =>
                {
                    Console.WriteLine("Host: caching the smart card processor DLLs of the registry");
                    return CommonReturnCode.OK;
                },
                registry =>
                {
                    Console.WriteLine("Host: freeing the cached smart card processor DLLs");
                    return CommonReturnCode.OK;
                });
            Console.WriteLine($"initializeSmartCardRegistry: {commonReturnCode}");
            if (commonReturnCode != CommonReturnCode.OK)
            {
                return 1;
            }

            foreach (ISCardInfo entry in WinSCard.ATREntries)
            {
                Console.WriteLine($"Card {entry.UniqueId}:");
                // Each entry is wrapped in reader attributes with only CardInfo set.
                SmartCardConfigXMLUtils.DumpSmartCardEntryBySCardReaderAttribs(new SCardReaderAttribs { CardInfo = entry });
            }

            // The result of uninitializing is only printed; the exit code stays 0.
            Console.WriteLine($"uninitializeSmartCardRegistry: {SmartCardConfigXMLUtils.uninitializeSmartCardRegistry()}");
            return 0;
        }
    }
}

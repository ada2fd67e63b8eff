/*
 * Decides whether the machine has a working network by pinging addresses taken from each
 * interface's IP configuration. CheckNetworkStatus keeps only interfaces that have a hardware
 * address and are Up or Testing. For each of those, pingIPAddresses tries gateways first, then
 * DHCP servers, then WINS servers, and stops at the first successful reply. PingIPAddress skips
 * any address that ValidateIP rejects, and it logs exceptions and turns them into false.
 * VendorInfo separately reads branding values from vendor.xml in the current directory, once, in
 * its constructor.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Maestro
{
    public class NetworkAdapter
    {
        public NetworkAdapter(bool verbose)
        {
            this.verbose = verbose;
        }

        /// <summary>
        /// Returns false when no interfaces exist or none answers. Otherwise it returns true as
        /// soon as any interface's addresses answer a ping.
        /// </summary>
        public bool CheckNetworkStatus()
        {
            bool status = false;

            NetworkInterface[] netInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            if (netInterfaces != null)
            {
                foreach (NetworkInterface netInterface in netInterfaces)
                {
                    PhysicalAddress pAddress = netInterface.GetPhysicalAddress();
                    string address = pAddress.ToString();
                    // An interface with no hardware address gives an empty string from
                    // PhysicalAddress.ToString, so it is skipped.
                    if (address != null && address != string.Empty)
                    {
                        // Testing counts as usable as well as Up.
                        if (netInterface.OperationalStatus == OperationalStatus.Up ||
                             netInterface.OperationalStatus == OperationalStatus.Testing)
                        {
                            IPInterfaceProperties ipProperties = netInterface.GetIPProperties();
                            if (ipProperties != null)
                            {
                                // status is overwritten for each interface tried. Only a true
                                // result ends the loop, so the value returned comes from the last
                                // interface checked.
                                status = pingIPAddresses(ipProperties);
                                if (status == true)
                                    break;
                            }
                        }
                    }
                }
            }
            return status;
        }

        /// <summary>
        /// Each Ping.Send blocks, so an unreachable gateway delays the check before the DHCP and
        /// WINS addresses are tried.
        /// </summary>
        private bool pingIPAddresses(IPInterfaceProperties ipAddresses)
        {
            if (ipAddresses.GatewayAddresses != null)
            {
                foreach (GatewayIPAddressInformation gipAddress in ipAddresses.GatewayAddresses)
                {
                    if (PingIPAddress(gipAddress.Address))
                        return true;
                }
            }
            if (ipAddresses.DhcpServerAddresses != null)
            {
                foreach (IPAddress ipAddress in ipAddresses.DhcpServerAddresses)
                {
                    if (PingIPAddress(ipAddress))
                        return true;
                }
            }
            if (ipAddresses.WinsServersAddresses != null)
            {
                foreach (IPAddress ipAddress in ipAddresses.WinsServersAddresses)
                {
                    if (PingIPAddress(ipAddress))
                        return true;
                }
            }
            return false;
        }

        private bool PingIPAddress(IPAddress address)
        {
            // The Ping is created before validation so that the finally block disposes it even on
            // the early return for a rejected address.
            System.Net.NetworkInformation.Ping ping = new Ping();
            try
            {
                if (!ValidateIP(address))
                {
                    return false;
                }
                PingReply pingStatus = ping.Send(address.ToString());            
                // Any reply status other than Success, such as a timeout, counts as unreachable.
                if (pingStatus.Status == System.Net.NetworkInformation.IPStatus.Success)
                    return true;
                else
                    return false;
            }
            catch (Exception e)
            {
                Utility.LogMessage(verbose, e.Message);
                return false;
            }
            finally
            {
                ping.Dispose();
            }
        }

        private bool ValidateIP(IPAddress address)
        {
            string serverQueried = address.ToString();

            if (IPAddress.IsLoopback(address))
            {
                return false;
            }

            IPAddress parsedAddress;
            // The address's own string is parsed again, so only a string that fails to parse is
            // rejected here.
            bool IPValid = IPAddress.TryParse(serverQueried, out parsedAddress);
            if (!IPValid)
            {
                return false;
            }

            if (serverQueried.Length <= 0 || serverQueried == "0.0.0.0" ||
                serverQueried == "255.0.0.0" || serverQueried == "255.255.0.0" ||
                serverQueried == "255.255.255.0" || serverQueried == "255.255.255.255" ||
                serverQueried == "127.0.0.1" || serverQueried == "127.0.0.0")
            {
                return false;
            }
            return true;
        }

        #region private
        /// <summary>
        /// Controls only whether ping exceptions are logged.
        /// </summary>
        private bool verbose;
        #endregion
    }
    #region XML stuff
    /// <summary>
    /// Vendor specific class.
    /// </summary>
    internal class VendorInfo
    {
        #region XML
        /// <summary>
        /// Element names whose text is copied into the matching field; any other elements are
        /// ignored.
        /// </summary>
        private const string appNameNode = "appName";
        private const string longNameNode = "longName";
        private const string serviceNameNode = "serviceName";
        private const string supportTextNode = "supportText";
        private const string privateBrandNode = "privateBrand";
        private const string vendorXML = "vendor.xml";
        #endregion

        #region Constructors and finialization.
        /// <summary>
        /// Constructor.
        /// </summary>
        public VendorInfo()
        {
            string sCurrentNode = string.Empty;
            // The relative name resolves against the current directory. If the file is missing,
            // every string property stays null and PrivateBrand stays false.
            if (System.IO.File.Exists(vendorXML))
            {
                System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(vendorXML);
                // With no resolver, external resources referenced by the file are not fetched.
                reader.XmlResolver = null;

                try
                {
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case System.Xml.XmlNodeType.Element:
                                // Remembers the most recent element start, so each text node goes
                                // to the field of the element opened just before it. A repeated
                                // element overwrites the earlier value.
                                sCurrentNode = reader.Name;
                                break;

                            case System.Xml.XmlNodeType.Text:

                                if (sCurrentNode == appNameNode)
                                {
                                    appName = reader.Value;
                                }
                                else if (sCurrentNode == longNameNode)
                                {
                                    longName = reader.Value;
                                }
                                else if (sCurrentNode == serviceNameNode)
                                {
                                    serviceName = reader.Value; // Service name to use for Windows API.
                                }
                                else if (sCurrentNode == privateBrandNode)
                                {
                                    // Only the exact, case-sensitive text "true" sets the flag.
                                    // For example, "True" leaves it false.
                                    privateBrand = (reader.Value == "true");
                                }
                                else if (sCurrentNode == supportTextNode)
                                {
                                    supportText = reader.Value;
                                }
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A malformed file is logged instead of thrown, and fields already read before
                    // the error keep their values.
                    TORTEVIO.Logger.Write(ex);
                }
                finally
                {
                    reader.Close();
                }
            }
        }
        #endregion

        public string AppName
        {
            get { return appName; }
        }
        public string LongName
        {
            get { return longName; }
        }
        public string ServiceName
        {
            get { return serviceName; }
        }
        public string SupportText
        {
            get { return supportText; }
        }
        public bool PrivateBrand
        {
            get { return privateBrand; }
        }


        #region variables
        private string appName;
        private string longName;
        private string serviceName;
        private string supportText;
        private bool privateBrand;
        #endregion
    }
    #endregion
}

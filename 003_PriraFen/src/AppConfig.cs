/*
 * Loads connection settings for three databases from a Config.xml file into public string fields.
 * ReadInfo reads the file one node at a time and copies four attributes of each recognised element
 * into that element's group of fields. Callers read the fields directly once ReadInfo returns.
 */
using System.IO;
using System.Xml;

namespace PriraFen
{
    /// <summary>
    /// Holds server, password, login and database name for the MD, CHXD and BRIRADEX databases.
    /// Every field stays null until ReadInfo sets it.
    /// </summary>
    public class AppConfig
    {
        public string strSrvnameCHXD;
        public string strPwdCHXD;
        public string strUidCHXD;
        public string strUserNameCHXD;
        public string strDbNameCHXD;

        public string strSrvnameMD;
        public string strPwdMD;
        public string strUidMD;
        public string strUserNameMD;
        public string strDbNameMD;

        public string strSrvnameBRIRADEX;
        public string strPwdBRIRADEX;
        public string strUidBRIRADEX;
        public string strUserNameBRIRADEX;
        public string strDbNameBRIRADEX;

        public AppConfig()
        {

        }

        /// <summary>
        /// The path names a folder, and the file name is added after a backslash. A missing file
        /// returns silently. Any read error is swallowed, so values set before the error stay in
        /// place and later ones stay unset.
        /// </summary>
        public void ReadInfo(string path)
        {
            if (!File.Exists(path + "\\Config.xml")) return;
            XmlTextReader reader = new XmlTextReader(path + "\\Config.xml");
            // With no resolver, external resources that the document refers to are not fetched.
            reader.XmlResolver = null;
            try
            {
                while (reader.Read())
                {
                    // Name matches both start and end tags. The NodeType checks keep end tags,
                    // which have no attributes, away from GetAttribute.
                    switch (reader.Name)
                    {
                        case "DataInfoMD":
                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                // Attributes are taken by position, not by name, so the first four
                                // must be server, password, login and database name in that order.
                                // An element with fewer than four attributes throws and ends the
                                // read. A repeated element overwrites the earlier values.
                                strSrvnameMD = reader.GetAttribute(0);
                                strPwdMD = reader.GetAttribute(1);
                                strUidMD = reader.GetAttribute(2);
                                strDbNameMD = reader.GetAttribute(3);
                            }
                            break;
                        case "DataInfoCHXD":
                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                strSrvnameCHXD = reader.GetAttribute(0);
                                strPwdCHXD = reader.GetAttribute(1);
                                strUidCHXD = reader.GetAttribute(2);
                                strDbNameCHXD = reader.GetAttribute(3);
                            }
                            break;
                        case "DataInfoBRIRADEX":
                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                strSrvnameBRIRADEX = reader.GetAttribute(0);
                                strPwdBRIRADEX = reader.GetAttribute(1);
                                strUidBRIRADEX = reader.GetAttribute(2);
                                strDbNameBRIRADEX = reader.GetAttribute(3);
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            catch
            {

            }
            finally
            {
                reader.Close();
            }
        }
    }
}

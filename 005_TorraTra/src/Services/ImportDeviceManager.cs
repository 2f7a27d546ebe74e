/*
 * Reads camera and recorder entries from an XML file into DeviceEntity objects and reports whether
 * the file was well-formed. The parse runs on a worker task that the caller blocks on, so the
 * method stays synchronous for its caller. The file is read twice: first a full XmlDocument load,
 * which rejects malformed XML before any entity is built, then a forward-only reader that maps the
 * attributes of each element onto a new entity.
 */
using TorraTra.Model.Devices;
using TorraTra.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml;

namespace TorraTra.Services
{
    public class ImportDeviceManager
    {
        /// <summary>
        /// Device Load Method From XML
        /// </summary>
        public bool GetDevicesToImport(string aCurrentFile, ref List<DeviceEntity> aDevicesList)
        {
            bool aCorrectFormat = true;
            // This starting result is what the outer catch returns, and it is true only when the
            // path is an empty string.
            bool aValidationResult = aCurrentFile.Length == 0;
            List<DeviceEntity> aResultDevicesList;
            try
            {
                aResultDevicesList = new List<DeviceEntity>();

                Task aTask = Task.Run( () =>
                {
                    XmlDocument a_XMLDoc = new XmlDocument();
                    a_XMLDoc.XmlResolver = null;
                    try
                    {
                        // The whole document is loaded only to check that it is well-formed; an
                        // XmlException here skips the attribute pass entirely.
                        a_XMLDoc.Load(aCurrentFile);


                        using XmlTextReader textReader = new XmlTextReader(aCurrentFile);
                        textReader.XmlResolver = null;

                        // Only the extension is tested, in any letter case, so 'LIST.XML' is read
                        // while 'C:\xmlfiles\list.txt' is skipped and gives an empty list with a
                        // true result.
                        if (Path.GetExtension(aCurrentFile).Equals(".xml", StringComparison.OrdinalIgnoreCase))
                        {
                            while (textReader.Read())
                            {
                                if (textReader.NodeType == XmlNodeType.Element)
                                {
                                    // Every element, including the root and any wrapper elements,
                                    // gets a fresh entity; the check below discards those that set
                                    // no address.
                                    DeviceEntity device = new DeviceEntity();
                                    while (textReader.MoveToNextAttribute())
                                    {
                                        switch (textReader.Name)
                                        {
                                            case "connect":
                                                device.conection = int.Parse(textReader.Value);
                                                break;
                                            case "protocol":
                                                device.protocol = int.Parse(textReader.Value);
                                                break;
                                            case "password":
                                                device.password = textReader.Value;
                                                break;
                                            case "username":
                                            case "user":
                                                device.username = textReader.Value;
                                                break;
                                            case "port":
                                                device.port = uint.Parse(textReader.Value);
                                                break;
                                            case "ip":
                                            case "domain":
                                                device.domain = textReader.Value;
                                                break;
                                            case "title":
                                            case "name":
                                                device.deviceName = textReader.Value;
                                                break;
                                            case "notes":
                                                device.notes = textReader.Value;
                                                break;
                                            case "version":
                                                //no es necesario en la lista de dispositivos
                                                break;
                                            default:
                                                // Only the value of an unrecognised attribute is
                                                // kept, not its name.
                                                device.unknownParameter.Add(textReader.Value);
                                                break;
                                        }
                                    }

                                    // A device is kept only if an ip or domain attribute gave it a
                                    // non-empty value; when both appear, the one read later wins.
                                    if (!string.IsNullOrEmpty(device.domain))//quiere decir que se ha cargado una camara, por lo que hay que añadirla en el list
                                        aResultDevicesList.Add(device);
                                }
                            }
                        }
                    }

                    catch (XmlException xmle)
                    {
                        aCorrectFormat = false;
                        BRAVANIA.BRAVANIALogger.Debug(nameof(ImportDeviceManager),
                            nameof(this.GetDevicesToImport),
                            xmle);
                    }
                    
                    return aResultDevicesList;
                });
                aTask.Wait();

                aDevicesList = aResultDevicesList;
                aValidationResult = aCorrectFormat;
            }
            catch (Exception e)
            {
                BRAVANIA.BRAVANIALogger.Debug(nameof(ImportDeviceManager),
                        nameof(this.GetDevicesToImport),
                        e);
                return aValidationResult;
            }

            return aValidationResult;
        }
    }
}

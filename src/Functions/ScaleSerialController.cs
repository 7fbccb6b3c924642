/*
 * Parses a text file of bracketed section headers and key=value lines into one ScaleEntity per
 * section, holding serial port, database and display settings. The outer loop picks each header,
 * and the inner loop walks forward from a shared cursor, filling that section's entity until it
 * meets a different header. An entity is added at the next header, at a blank line, or when the
 * cursor reaches the file's line count, and a name already in the list is not added twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using ScaleSerialService.Model;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;

namespace ScaleSerialService.Functions
{
    public class ScaleSerialController
    {
        public static List<ScaleEntity> GetScaleEntity(String path)
        {
            #region Local Variables
            string strList = "";
            int cnt = 0;
            String[] lines;
            int wlength = 0;
            List<ScaleEntity> Scales = new List<ScaleEntity>();
            #endregion
            strList = File.ReadAllText(path);
            // ReadAllLines drops the empty entry that Split yields after a trailing newline, so
            // wlength can be one less than lines.Length.
            wlength = File.ReadAllLines(path).Count();
            lines = strList.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

            foreach (string line in lines.Where(w => w.Contains("[") && w.Contains("]")))
            {
                #region Variables
                ScaleEntity Scale = new ScaleEntity();
                String[] strsplit = null;
                #endregion

                // ServiceName keeps the lowercased line with brackets and spaces and is the
                // duplicate key, while FileName is the bare name, e.g. "[Scale1]" gives "[scale1]"
                // and "scale1".
                Scale.ServiceName = line.ToLower();
                Scale.FileName = line.ToLower().Replace("[", "").Replace("]", "").Trim();
                Scale.ShowDateTime = true;
                Scale.LineLimit = true;

                // cnt starts at 0, so key lines above the first header are applied to the first
                // section, and it is stepped past each new header before the break, so the next
                // section starts at its first key line.
                for (int i1 = cnt; i1 <= lines.Length - 1; i1++)
                {
                    strsplit = lines[i1].Split(new[] { "=" }, StringSplitOptions.None);

                    // The section's own header is not a boundary; it falls through to the switch
                    // and matches no key.
                    if (strsplit[0].Contains("[") && strsplit[0].Contains("]") && Scale.ServiceName != strsplit[0].ToLower())
                    {
                        if (!Scales.Select(s => s.ServiceName).Contains(Scale.ServiceName))
                        {
                            Scales.Add(Scale);
                        }
                        cnt++;
                        break;
                    }
                    else
                    {
                        cnt++;
                        // Keys match after trimming and lowercasing; a key with no '=' takes its
                        // case's default, e.g. a bare "baud" gives 9600, and a non-numeric value
                        // on an int key throws out of the whole method.
                        switch (strsplit[0].Trim().ToLower())
                        {
                            case "scaledir": Scale.FilePath = strsplit.Length > 1 ? strsplit[1].Trim() : @"C:\scale\"; break;
                            case "i21": Scale.i21Host = strsplit.Length > 1 ? strsplit[1].Trim() : ""; break;
                            case "company": Scale.CompanyName = strsplit.Length > 1 ? strsplit[1].Trim() : ""; break;
                            case "line": Scale.Line = strsplit.Length > 1 ? int.Parse(strsplit[1]) : 1; break;
                            case "server": Scale.Server = strsplit.Length > 1 ? strsplit[1].Trim() : ""; break;
                            case "database": Scale.DatabaseName = strsplit.Length > 1 ? strsplit[1].Trim() : ""; break;
                            case "user": Scale.UserName = strsplit.Length > 1 ? strsplit[1].Trim() : ""; break;
                            case "password": Scale.PassWord = strsplit.Length > 1 ? strsplit[1].Trim() : ""; break;
                            case "deviceid": Scale.ScaleDevice = strsplit.Length > 1 ? int.Parse(strsplit[1]) : 1; break;
                            case "com": Scale.PortName = strsplit.Length > 1 ? strsplit[1].Trim() : "COM1"; break;
                            case "baud": Scale.BaudRate = strsplit.Length > 1 ? int.Parse(strsplit[1]) : 9600; break;
                            case "databits": Scale.DataBit = strsplit.Length > 1 ? int.Parse(strsplit[1]) : 8; break;
                            case "parity": Scale.Parity = strsplit.Length > 1 ? strsplit[1].Trim() : ""; break;
                            case "stopbit": Scale.StopBit = strsplit.Length > 1 ? strsplit[1].Trim() : ""; break;
                            case "handshake": Scale.HandShake = strsplit.Length > 1 ? strsplit[1].Trim() : ""; break;
                            case "interface": Scale.InterfaceType = strsplit.Length > 1 ? strsplit[1].Trim() : ""; break;
                            // An empty value gives false, while an absent key leaves the true set
                            // above; other text must be "true" or "false" in any case or
                            // Convert.ToBoolean throws.
                            case "datetime": Scale.ShowDateTime = strsplit.Length > 1 ? (strsplit[1].Trim() != "" ? Convert.ToBoolean(strsplit[1].Trim()) : false) : false; break;
                            case "linelimit": Scale.LineLimit = strsplit.Length > 1 ? (strsplit[1].Trim() != "" ? Convert.ToBoolean(strsplit[1].Trim()) : false) : false; break;
                            case "textlength": Scale.TextLength = strsplit.Length > 1 ? int.Parse(strsplit[1]) : 15; break;
                            case "devicetype": Scale.intDeviceType = strsplit.Length > 1 ? (strsplit[1].Trim() != "" ? Convert.ToInt32(strsplit[1].Trim()) : 1) : 1; break;
                            default:
                                // The list holds this same reference, so keys after the blank line
                                // still update the added entity.
                                if (strsplit[0] == "")
                                {

                                    if (!Scales.Select(s => s.ServiceName).Contains(Scale.ServiceName))
                                    {
                                        Scales.Add(Scale);
                                    }
                                }
                                break;
                        }

                        // Closes the last section, which has no following header to add it.
                        if (cnt == wlength)
                        {
                            if (!Scales.Select(s => s.ServiceName).Contains(Scale.ServiceName))
                            {
                                Scales.Add(Scale);
                            }

                        }
                    }
                }
            }

            return Scales;
        }
    }
}

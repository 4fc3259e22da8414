/*
 * Fills case and flowsheet XML documents from a simulation file by one of three routes. It can ask
 * a shared extractor for the whole XML, run an external generator over a list of files, or copy
 * nodes out of an already prepared document. The extractor route is guarded by a one-shot timer
 * that resets the shared extractor if parsing has not finished in time, and isParsed makes later
 * calls to it return at once. The PFD document and template text are exposed through properties.
 * LoadXmlFile and FixXmlFile retry a file load after rewriting bad element names in place.
 */
using HysysPfdExtractor;
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace Metadata_SDK
{
    public class HscParser
    {
        protected bool isParsed = false;
        /// <summary>
        /// Shared by both loading routes: Open replaces its content with LoadXml, and LoadXmlData
        /// with the imported PFD node.
        /// </summary>
        protected XmlDocument hysyspfd = new XmlDocument();
        protected string _fileTemplates;

        public bool IsParsed
        {
            get
            {
                return isParsed;
            }
            set
            {
                isParsed = value;
            }
        }

        public XmlDocument HysysPFD { get { return hysyspfd; } }

        public string FileTemplates
        {
            get
            {
                return _fileTemplates;
            }
        }

        public virtual void Open(XmlDocument xmldoc, string filename)
        {
            if (IsParsed)
            {
                return;
            }

            System.Exception error = null;
            //due to hysys problem, a timer is used to reset hysys server if .Net call to hysys server failed
            System.Threading.Timer timer = null;

            try
            {
                string wholexml = string.Empty;
                HysysPfdExtractor.PfdFromFileExtractor extractor = SingletonsDeco.GetInstance().HysysExtractor;

                // The period is Infinite, so the timer fires only once, after
                // MetadataSDK.HysysExecuteTimeOut; it resets the extractor only if parsing has not
                // completed by then.
                TimerCallback callBack = o =>
                                             {
                                                 if (!isParsed)
                                                 {
                                                     SingletonsDeco.GetInstance().ResetHysys();
                                                 }
                                             };

                timer = new System.Threading.Timer(callBack, null, MetadataSDK.HysysExecuteTimeOut, Timeout.Infinite);
                
                if (extractor.GetXml(filename, out wholexml))
                {
                    XmlTextReader reader = new XmlTextReader(new StringReader(wholexml));
                    reader.WhitespaceHandling = WhitespaceHandling.None;
                    // Loads each HysysPFD or CaseDefinition element it meets. ReadOuterXml
                    // consumes the whole element and leaves the reader on the next node, which the
                    // loop then looks at without reading past it.
                    while (!reader.EOF)
                    {
                        switch (reader.Name)
                        {
                            case "HysysPFD":
                                hysyspfd.LoadXml(reader.ReadOuterXml());
                                continue;
                            case "CaseDefinition":
                                xmldoc.LoadXml(reader.ReadOuterXml());
                                // extract all file templates;
                                XmlNode fileTemplates = xmldoc.SelectSingleNode("/CaseDefinition/ModelSummaryTemplates/Value");
                                _fileTemplates = fileTemplates == null ? string.Empty : fileTemplates.InnerText;
                                continue;
                        }
                        reader.Read();
                    }
                    isParsed = true;
                    //force gc to free all unmanaged resources
                    GC.Collect();
                }
            }
            catch (System.Exception e)
            {
                error = e;
            }
            finally
            {
                if (timer != null)
                {
                    timer.Dispose();
                }
            }

            // Reached both when GetXml returns false, with a null inner exception, and when an
            // exception was caught. Either way the extractor is reset and the caller gets a
            // HysysCrashException.
            if (!isParsed)
            {
                //reset hysys in any case if parsing failed
                SingletonsDeco.GetInstance().ResetHysys();
                throw new HysysCrashException("Get Xml content failed", error);
            }
        }

        /// <summary>
        /// Names are joined with &amp; into one argument string, so {"a.hsc", "b.hsc"} gives
        /// "a.hsc&amp;b.hsc". The generator gets 120000 ms; on timeout it is killed and an
        /// exception is thrown. Nothing is loaded here in either case.
        /// </summary>
        public void Open(string[] filenames, string HysysDir)
        {
            string files = "";
            for (int i = 0; i < filenames.Length; i++)
            {
                if (i > 0)
                    files += "&";
                files += filenames[i];
            }
            using (System.Diagnostics.Process hysysClient = new System.Diagnostics.Process())
            {
                hysysClient.StartInfo.UseShellExecute = false;
                hysysClient.StartInfo.FileName = HysysDir + "\\HysysXmlGenerator.exe";
                hysysClient.StartInfo.Arguments = files;
                hysysClient.Start();
                if (!hysysClient.WaitForExit(120000)) //time out;
                {
                    hysysClient.Kill();
                    throw new Exception("Hysys XML generation timed out.");
                }
            }
        }

        public void Open(XmlDocument _xmlDoc, XmlDocument XmlContent)
        {
            LoadXmlData(_xmlDoc, XmlContent);
        }

        public void UnloadLibrary()
        {
            // nothing to do here;
        }

        /// <summary>
        /// Copies the first child of /Root/Metadata into _xmlDoc and the first child of /Root/PFD
        /// into the PFD document, importing each so it belongs to its target. The template path is
        /// read from the source, under /Root/Metadata.
        /// </summary>
        private void LoadXmlData(XmlDocument _xmlDoc, XmlDocument XmlContent)
        {
            XmlNode metadata = XmlContent.SelectSingleNode("/Root/Metadata");
            XmlNode metaclone = _xmlDoc.ImportNode(metadata.FirstChild, true);
            _xmlDoc.AppendChild(metaclone);

            XmlNode pfd = XmlContent.SelectSingleNode("/Root/PFD");
            XmlNode pfdclone = hysyspfd.ImportNode(pfd.FirstChild, true);
            hysyspfd.RemoveAll();
            hysyspfd.AppendChild(pfdclone);

            XmlNode fileTemplates = XmlContent.SelectSingleNode("/Root/Metadata/CaseDefinition/ModelSummaryTemplates/Value");
            _fileTemplates = fileTemplates == null ? string.Empty : fileTemplates.InnerText;
        }

        private void LoadXmlFile(XmlDocument xmldoc, string xmlfilename)
        {
            int count = 0;
            bool success = false;
            while (!success)
            {
                try
                {
                    xmldoc.Load(xmlfilename);
                    success = true;
                }
                catch (System.Xml.XmlException e)
                {
                    // Allows at most two repairs: the first and second failures with this message
                    // rewrite the file and loop, and a third, or any other XmlException, is
                    // rethrown. The reported position is 1-based, so subtracting one gives a
                    // 0-based index into the line.
                    if (++count < 3 && e.Message.StartsWith("Name cannot begin "))
                    {
                        int lineno = e.LineNumber;
                        int linepos = e.LinePosition - 1;
                        FixXmlFile(xmlfilename, lineno, linepos);
                    }
                    else
                        throw;
                }
            }
        }

        /// <summary>
        /// Rewrites the file through a copy named with a trailing underscore, then deletes the
        /// original and renames the copy over it. On the reported line, if a '&gt;' comes before
        /// any '&lt;', the bad name gets a '_' prefix and its closing tag is remembered;
        /// &lt;3Stage&gt; becomes &lt;_3Stage&gt;, and a later &lt;/3Stage&gt; becomes
        /// &lt;/_3Stage&gt;. If instead the preceding character is '&lt;', that '&lt;' is escaped
        /// as &amp;lt; and the same text is escaped on later lines.
        /// </summary>
        private void FixXmlFile(string filename, int linenumber, int linepos)
        {
            string newFilename = filename + "_";
            using (StreamReader sr = new StreamReader(filename))
            using (StreamWriter sw = new StreamWriter(newFilename))
            {
                string str;
                int i = 0;
                string replacestr = "";
                int strlength, k;
                string tempstr;
                int foundpos;

                while ((str = sr.ReadLine()) != null)
                {
                    if (++i == linenumber)
                    {
                        strlength = str.Length;
                        k = linepos;
                        while (k < strlength && str[k] != '>' && str[k] != '<') ++k;
                        // A tag whose '>' is on a later line is a tag all the same.
                        if (k == strlength || str[k] == '>')
                        {
                            k = linepos;
                            while (k < strlength && str[k] != '>' && str[k] != ' ') ++k;
                            tempstr = str.Substring(linepos, k - linepos);
                            replacestr = "</" + tempstr + ">";
                            str = str.Insert(linepos, "_");
                        }
                        else if (str[linepos - 1] == '<')
                        {
                            replacestr = str.Substring(linepos - 1, k - linepos + 2);
                            str = str.Substring(0, linepos - 1) + "&lt;" + str.Substring(linepos);

                        }
                    }
                    else if (replacestr != "" && str.Contains(replacestr))
                    {
                        // A remembered closing tag is fixed once and then cleared. A remembered escape
                        // stays set, so every later line containing it is escaped too.
                        if (replacestr[1] == '/')
                        {
                            foundpos = str.IndexOf(replacestr);
                            str = str.Insert(foundpos + 2, "_");
                            replacestr = "";
                        }
                        else
                        {
                            foundpos = str.IndexOf(replacestr);
                            str = str.Substring(0, foundpos) + "&lt;" + str.Substring(foundpos + 1);
                        }
                    }
                    sw.WriteLine(str);
                }
                sw.Flush();
                sw.Close();
                sr.Close();
            }
            FileInfo fi = new FileInfo(filename);
            fi.Delete();
            FileInfo fin = new FileInfo(newFilename);
            fin.MoveTo(filename);
        }
    }
}

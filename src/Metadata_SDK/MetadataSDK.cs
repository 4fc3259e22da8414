/*
 * Picks a scanner and a matching diagram reader from the model file's extension, parses the input
 * into an XML document and keeps it for metadata extraction and diagram export. An Initialize
 * overload must run first: it sets the taxonomy, creates or reuses the scanner through
 * LoadScanner, parses the path, stream or text into _xmlDoc and, for a single path, loads a
 * sibling .atmvo annotation file. ExtractData hands the scanner and the annotation document to the
 * taxonomy, while ExtractPFD, ExtractSvg and Extractaspfd reopen the reader on the stored path or
 * stream before rendering. The two delay settings are static, so every instance shares them.
 * Dispose releases only the held stream.
 */
using System;
using System.IO;
using System.Xml;

namespace Metadata_SDK
{
	/// <summary>
   ///  ACE元数据SDK类
   /// </summary>
   public class MetadataSDK : IDisposable
   {
   	/// <summary>
   	/// Static, so any constructor that takes a delay changes the value for every instance,
   	/// including ones created later with the default constructor.
   	/// </summary>
   	private static int _hysysResetDelaySecond = 901000;
       private static int _hysysExecuteTimeOut = 901000;
       private ACETaxonomy _taxonomy;
       private ACEScanner _scanner;
       private PfdReader _reader;
       private XmlDocument _xmlDoc;
       private XmlDocument _atmvoDoc;
       /// <summary>
       /// Assigned by the Initialize overloads that take a path; stream and text input clear it,
       /// so Extractaspfd, ExtractPFD and ExtractSvg fall through to the stream branch.
       /// </summary>
       private string _filename;
       private bool _disposed;
   	/// <summary>
   	/// Holds either the caller's stream or a MemoryStream built from text; Dispose closes it in
   	/// both cases.
   	/// </summary>
   	private Stream _fileStream;
   	/// <summary>
   	/// When non-empty, LoadScanner copies it into each newly created scanner's HysysDirectory.
   	/// </summary>
   	private string _hysysDirectory;

   	public static int HysysResetDelaySecond
   	{
   		get { return _hysysResetDelaySecond; }
   		set
   		{
   			_hysysResetDelaySecond = value;
   		}
   	}

   	public static int HysysExecuteTimeOut
   	{
   		get { return _hysysExecuteTimeOut; }
   		set
   		{
   			_hysysExecuteTimeOut = value;
   		}
   	}

   	/// <summary>
   		///  默认构造函数
   		/// </summary>
   		public MetadataSDK()
   		{
   		}

   		public MetadataSDK(int delaySecond)
   		{
   			HysysResetDelaySecond = delaySecond;
   		}

   		public MetadataSDK(int delaySecond, int excuteTimeOut)
   		{
   			_hysysResetDelaySecond = delaySecond;
   			_hysysExecuteTimeOut = excuteTimeOut;
   		}

   		/// <summary>
   		/// Chains to the two-argument constructor, then stores the folder before any Initialize, so
   		/// LoadScanner can hand it to the scanner.
   		/// </summary>
   		public MetadataSDK(int delaySecond, int excuteTimeOut, string xmal2PngProcessFolder):this(delaySecond,excuteTimeOut)
   		{
   			_hysysDirectory = xmal2PngProcessFolder;
   		}

       
   		/// <summary>
       ///  读取ACE元数据
       /// </summary>
       /// <param name="filename"></param>
       public void Initialize(string filename)
       {
           // Kept so the PFD methods can reopen the reader on the same path.
           _filename = filename;
           _taxonomy = new ACETaxonomy();

           // SupportedApplication also creates the scanner and parses the file into _xmlDoc; false
           // covers both an unknown extension and a null parse result.
           if (!SupportedApplication(filename))
           {
               throw new NotImplementedException("This application is not supported.");
           }
           // The annotation file is looked up only after a successful parse, so a rejected file
           // never loads one.
           OpenATMvo(filename);
       }

       /// <summary>
       /// Only the first name's extension selects the scanner, the scanner receives every name, and
       /// _xmlDoc is not assigned here.
       /// </summary>
       public void Initialize(string[] filenames)
       {
           if (!SupportedApplication(filenames))
           {
               throw new NotImplementedException("This application is not supported.");
           }
       }

       /// <summary>
       ///  读取ACE元数据
       /// </summary>
       /// <param name="filename"></param>
       /// <param name="taxonomydata"></param>
       public void Initialize(string filename,string taxonomydata)
       {
           _filename = filename;
           // The taxonomy is replaced before the support check, so it changes even when this call
           // then throws.
           _taxonomy = new ACETaxonomy(taxonomydata);
           if (!SupportedApplication(filename))
           {
               throw new NotImplementedException("This application is not supported.");
           }
           OpenATMvo(filename);
       }

		public void Initialize(Stream file, string name, string taxonomydata)
       {
           // The stream is stored before the check, so Dispose still closes it if the type is
           // rejected. A path or annotation file of an earlier call no longer applies.
           _fileStream = file;
           _filename = null;
           _atmvoDoc = null;
           _taxonomy = new ACETaxonomy(taxonomydata);
           if (!SupportedApplication(file,name))
           {
               throw new NotImplementedException("This application is not supported.");
           }
       }

       public void Initialize(Stream file, string name)
       {
           _fileStream = file;
           _filename = null;
           _atmvoDoc = null;
           _taxonomy = new ACETaxonomy();
           if (!SupportedApplication(file,name))
           {
               throw new NotImplementedException("This application is not supported.");
           }
       }

		public void Initialize(string content,string fileName,string taxonomydata)
		{
			// Empty content or name returns without an exception and leaves all earlier state in
			// place.
			if (string.IsNullOrEmpty(content) || string.IsNullOrEmpty(fileName)) return;
			if(string.IsNullOrEmpty(taxonomydata)) _taxonomy = new ACETaxonomy();
			else _taxonomy = new ACETaxonomy(taxonomydata);
			// The text is held as UTF-8 bytes in a read-only stream, so Extractaspfd can reopen it
			// and Dispose releases it; parsing itself receives the string.
			_fileStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content), false);
			_filename = null;
			_atmvoDoc = null;
			if (!SupportedApplication(content,fileName))
			{
				throw new NotImplementedException("This application is not supported.");
			}
		}
		/// <summary>
       ///  ACE元数据提取
       /// </summary>
       /// <returns></returns>
       public string ExtractData()
       {
           // _atmvoDoc is null when no annotation file sat beside the model, and the taxonomy
           // receives it as is.
           return _taxonomy.ExtractData(_scanner,_atmvoDoc);
       }

       public string ExtractData(string filename)
       {
           // Replaces any classification data set by Initialize with a default taxonomy and
           // reparses with the scanner already loaded, so an Initialize call must come first.
           _taxonomy = new ACETaxonomy();
           _xmlDoc = _scanner.Initialization(filename);
           return _taxonomy.ExtractData(_scanner, _atmvoDoc);
       }

       public string FileProductVersion()
       {
           return _scanner.file_product_version;
       }

       /// <summary>
       ///  ACE PFD提取
       /// </summary>
       /// <param name="imagefilename"></param>
       /// <returns></returns>
       public bool ExtractPFD(int width, int height,string imagefilename)
       {
           // Only bkp, apw, hsc and hfl create a reader, so for a cme or csv file _reader is null
           // and this returns false.
           if (_reader == null) return false;
           // Takes the text after the last dot, e.g. "pfd.png" gives "png"; with no dot pos is -1
           // and the whole name becomes the type.
           int pos = imagefilename.LastIndexOf('.');
           string imagetype = imagefilename.Substring(pos + 1);
           // As in Extractaspfd, a path takes precedence over the stream that stream and text input hold.
           if (string.IsNullOrEmpty(_filename) && _fileStream != null)
               _reader.Open(_fileStream, _xmlDoc, imagetype);
           else
               _reader.Open(_filename,_xmlDoc, imagetype);
           return _reader.SaveImage(width, height,imagefilename,imagetype);
       }

       /// <summary>
       ///  ACE PFD提取
       /// </summary>
       /// <param name="imagefilename"></param>
       /// <returns></returns>
       public bool ExtractSvg(string imagefilename, out string mainSvg, out string svg)
       {
           if (_reader == null)
           {
               svg = string.Empty;
               mainSvg = string.Empty; 
               return false;
           }
           int pos = imagefilename.LastIndexOf('.');
           string imagetype = imagefilename.Substring(pos + 1);
           // Reopening on every call resets the reader against the current path (or held stream) and
           // document before the two SVG strings are read.
           if (string.IsNullOrEmpty(_filename) && _fileStream != null)
               _reader.Open(_fileStream, _xmlDoc, imagetype);
           else
               _reader.Open(_filename, _xmlDoc, imagetype);
           mainSvg = _reader.GetMainSvg();
           svg = _reader.GetSvg();
           return true;
       }

       public string Extractaspfd(int width, int height)
       {
           if (_reader == null) return string.Empty;
           // A path takes precedence over a stream; when neither is set, the reader is not
           // reopened and renders what it last held.
           if (!string.IsNullOrEmpty(_filename))
           {
               _reader.Open(_filename, _xmlDoc);
           }
           else if (_fileStream != null)
           {
               _reader.Open(_fileStream, _xmlDoc);
           }
           return _reader.Saveaspfd(width, height);
       }

       public XmlDocument GetXml()
       {
           return _xmlDoc;
       }

       private bool SupportedApplication(string filename)
       {

           // For "plant.BKP", pos is the last dot, type is "BKP" and LoadScanner receives "bkp".
           int pos = filename.LastIndexOf('.');

           if (pos >= 0)
           {
               string type = filename.Substring(pos + 1);
               if (!LoadScanner(type.ToLower())) return false;
               _xmlDoc = _scanner.Initialization(filename);
               if (_xmlDoc != null) return true;
           }

           return false;
       }

       private bool SupportedApplication(string[] filenames)
       {
           // An empty array throws here, because index 0 does not exist.
           var mainfile = filenames[0];

           int pos = mainfile.LastIndexOf('.');

           if (pos >= 0)
           {
               string type = mainfile.Substring(pos + 1);
               if (!LoadScanner(type.ToLower())) return false;
               _scanner.Initialization(filenames);
               return true;
           }

           return false;
       }

       private bool SupportedApplication(Stream file, string name)
       {
           int pos = name.LastIndexOf('.');
           if (pos >= 0)
           {
               string type = name.Substring(pos + 1);
               if (!LoadScanner(type.ToLower())) return false;
               _xmlDoc = _scanner.Initialization(file, name);
               if (_xmlDoc != null) return true;
           }

           return false;
       }

		private bool SupportedApplication(string content,string name)
		{
			int pos = name.LastIndexOf('.');
			if (pos >= 0)
			{
				string type = name.Substring(pos + 1);
				if (!LoadScanner(type.ToLower())) return false;
				_xmlDoc = _scanner.Initialization(content, name);
				if (_xmlDoc != null) return true;
			}

			return false;
		}

       private bool LoadScanner(string filetype)
       {
           // On the same extension the scanner is reused and only the reader is reset; on a
           // different one the old scanner is unloaded and its reader dropped before both are
           // replaced.
           if (_scanner != null)
           {
               if (_scanner.FileType() == filetype.ToLower())
               {
                   if (_reader != null)
                   {
                       _reader.Reset();
                   }
                   return true;
               }
               else
               {
                   _scanner.Unload();
                   _reader = null;
               }
           }

           if (filetype.ToLower() == "bkp")
           {
               _scanner = new BkpScanner();
               // Each reader is built around its scanner, so the diagram is drawn from that
               // scanner's parsed data.
               _reader = new BkpPfdReader(_scanner);
           }
           else if (filetype.ToLower() == "apw")
           {
               _scanner = new ApwScanner();
               _reader = new ApwPfdReader(_scanner);
           }
           else if (filetype.ToLower() == "hsc" || filetype.ToLower() == "hfl")
           {
               // A static flag on HscV84Parser chooses between two scanner and reader pairs for
               // both hsc and hfl, and the lower-cased extension is passed on.
               if (HscV84Parser.IsExtractFromHysys)
               {
                   _scanner = new HscV84Scanner(filetype.ToLower());
                   _reader = new HscV84PfdReader(_scanner);
               }
               else
               {
                   _scanner = new HscScanner(filetype.ToLower());
                   _reader = new HscPfdReader(_scanner);
               }
           }
           else if (filetype.ToLower() == "cme")
           {
               // cme and csv get only a scanner; no reader is assigned in these branches.
               _scanner = new CmeScanner();
           }

           else if (filetype.ToLower() == "csv")
           {
               _scanner = new CsvScanner();
           }

           else
           {
               // An unknown extension returns before the folder setting is applied, and the caller
               // then throws NotImplementedException.
               return false;
           }

			if (!string.IsNullOrEmpty(_hysysDirectory))
			{
				_scanner.HysysDirectory = _hysysDirectory;
			}

			return true;
       }

       private void OpenATMvo(string filename)
       {
           // Swaps the last four characters, so "plant.bkp" becomes "plant.atmvo"; a longer or
           // shorter extension yields a different base name.
           filename = filename.Substring(0, filename.Length - 4) + ".atmvo";

           // A missing file clears any annotation document loaded by an earlier call.
           if (!File.Exists(filename))
           {
               _atmvoDoc = null;
               return;
           }

           _atmvoDoc = new XmlDocument();
           _atmvoDoc.Load(filename);
       }

       public void Dispose()
       {
           Dispose(true);
           GC.SuppressFinalize(this);
       }

       /// <summary>
       /// The flag makes repeated calls do nothing; disposing is not checked, so the finalizer path
       /// also closes the stream.
       /// </summary>
       protected virtual void Dispose(bool disposing)
       {
           if (!_disposed)
           {
               if (_fileStream != null)
               {
                   _fileStream.Dispose();
               }
               _disposed = true;
           }
       }
       /// <summary>
       /// Runs only if Dispose was never called, since Dispose suppresses finalization.
       /// </summary>
       ~MetadataSDK()
       {
           Dispose(false);
       }
   }
}

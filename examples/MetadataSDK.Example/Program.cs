/*
 * Command-line example of the SDK: loads the model named by the first argument, prints its
 * extracted metadata, and, when a second argument is given, writes the diagram in the format
 * picked by that file's extension. Exit code 2 means bad usage, 1 that no diagram was written, and
 * 0 success.
 */
using System;
using System.IO;
using Metadata_SDK;

namespace MetadataSDK.Example
{
    /// <summary>
    /// Prints the metadata of a model file; given an output file too, writes its flow diagram.
    /// Usage: MetadataSDK.Example.exe model-file [output.svg|output.aspfd|output.png|...]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: MetadataSDK.Example.exe model-file [output-file]");
                return 2;
            }
            using (Metadata_SDK.MetadataSDK sdk = new Metadata_SDK.MetadataSDK())
            {
                sdk.Initialize(args[0]);
                Console.WriteLine(sdk.ExtractData());
                if (args.Length < 2)
                    return 0;
                string output = args[1];
                // The extension is lower-cased, so OUT.SVG takes the .svg branch; any extension
                // other than .svg and .aspfd goes to ExtractPFD at 1024 x 768.
                string extension = Path.GetExtension(output).ToLowerInvariant();
                bool written = true;
                if (extension == ".svg")
                {
                    string mainSvg, svg;
                    // The file gets the thumbnail string mainSvg; the returned flag only decides
                    // the exit code.
                    written = sdk.ExtractSvg(output, out mainSvg, out svg);
                    File.WriteAllText(output, mainSvg);
                }
                else if (extension == ".aspfd")
                {
                    string aspfd = sdk.Extractaspfd(1024, 768);
                    // An empty aspfd string stands for no diagram, as with a backup that has no
                    // graphics section.
                    written = aspfd != "";
                    File.WriteAllText(output, aspfd);
                }
                else
                    written = sdk.ExtractPFD(1024, 768, output);
                return written ? 0 : 1;
            }
        }
    }
}

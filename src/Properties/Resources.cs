using System.IO;

namespace MetadataSDK.Properties
{
    /// <summary>
    /// The library's text resources, embedded from the files beside this one.
    /// </summary>
    internal static class Resources
    {
        /// <summary>BLOCKTYPE=Display name lines for unit-operation-type.</summary>
        internal static string AspenPlusObjectMapping { get { return Read("AspenPlusObjectMapping.txt"); } }

        /// <summary>Styles of a standalone XAML page: Block, Subflowsheet, Icon, ControlSignal, LabelBox, TemperatureChart, Slider.</summary>
        internal static string PageResource { get { return Read("PageResource.xaml"); } }

        /// <summary>Stream styles: Stream, StreamNoAnim, StreamOverlay.</summary>
        internal static string StreamResource { get { return Read("StreamResource.xaml"); } }

        /// <summary>The stream styles with thinner lines, for a small page.</summary>
        internal static string StreamResourceSmall { get { return Read("StreamResourceSmall.xaml"); } }

        /// <summary>DataTemplate that draws a Chart element of the composition data.</summary>
        internal static string PieChartTemplate { get { return Read("PieChartTemplate.xaml"); } }

        private static string Read(string name)
        {
            using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("MetadataSDK.Properties." + name))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}

/*
 * Holds an icon's rotation and mirror state, and turns a Rotation value into the degree text
 * written into generated XAML and aspfd output.
 */
namespace MetadataSDK.pfsicon
{
    public class RotationAndMirror
    {
        public Rotation RotateState;

        public Mirror MirrorState;

        /// <summary>
        /// Maps the four quarter turns to "0", "90", "180" and "270". Any other Rotation value
        /// falls through the switch and yields string.Empty.
        /// </summary>
        public static string GetAngle(Rotation angle)
        {
            string angleString = string.Empty;
            switch (angle)
            {
                case Rotation.None:
                    angleString = "0";
                    break;
                case Rotation.r90:
                    angleString = "90";
                    break;
                case Rotation.r180:
                    angleString = "180";
                    break;
                case Rotation.r270:
                    angleString = "270";
                    break;
            }

            return angleString;
        }
    }
}

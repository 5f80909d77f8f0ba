using OpenTK.Mathematics;
namespace Updater
{
    /// <summary>
    /// Compiled writing data.
    /// </summary>
    public struct Character
    {
        /// <summary>
        /// ID Texture.
        /// </summary>
        public int TextureID { get; set; }
        /// <summary>
        /// Size of the texture.
        /// </summary>
        public Vector2 Size { get; set; }
        /// <summary>
        /// Dimensions.
        /// </summary>
        public Vector2 Bearing { get; set; }
        /// <summary>
        /// Delta.
        /// </summary>
        public int Advance { get; set; }
    }
}

// Stand-in for Unity's UnityEngine.Rendering types (CommandBuffer and the enums the game uses), written
// from the game's calls.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum AmbientMode { Skybox = 0, Flat = 3 }
    public enum CameraEvent { AfterDepthNormalsTexture = 3 }

    /// <summary>A list of rendering commands; the game records none (it only names, clears and
    /// releases its buffer).</summary>
    public partial class CommandBuffer
    {
        public string name { get; set; } = "";
        public void Clear() { }
        public void Release() { }
    }
}

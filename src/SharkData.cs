// PLACEHOLDER DATA: a blank stand-in for the missing shark model, not the real art.
namespace ValheimRogue
{
    /// <summary>
    /// PLACEHOLDER DATA: a blank stand-in for the shark's missing model, the same tiny Wavefront OBJ
    /// as the dolphin's placeholder, base64 in the form SharkAssets reads.
    /// </summary>
    public static class SharkData
    {
        public const string ObjBase64 = DolphinData.ObjBase64;
    }
}

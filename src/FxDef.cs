/*
 * Field-only data class for an effect; holds strings, no behaviour.
 */
namespace ValheimRogue
{
    public class FxDef
    {
        public string Id, Name;
        public string[] Requires;
        public string Message, Sfx;
        public string Perks;
    }
}

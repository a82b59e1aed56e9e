/*
 * Holds the scene names the game loads by name and tells gameplay scenes apart from the rest.
 */
namespace Creator
{
    internal static class PrototypeScenes
    {
        public const string DefaultGameplay = "SharedPrototypeShowcase";
        public const string LegacyGameplay = "SharedPrototypeTest";
        public const string DwarfInn = "DwarfInn";
        public const string Lorrenix = "Lorrenix";
        public const string LorrenixPhysicsTest = "LorrenixPhysicsTest";
        public const string Shop = "Shop";

        /// <summary>
        /// Exact, case-sensitive match against five names, so Shop and null both return false.
        /// </summary>
        public static bool IsGameplay(string sceneName) => sceneName == DefaultGameplay
            || sceneName == LegacyGameplay
            || sceneName == DwarfInn
            || sceneName == Lorrenix
            || sceneName == LorrenixPhysicsTest;
    }
}

using SydaVik;

namespace FendeFen
{
    /// <summary>
    /// The size of FendeFen's ribbon and side panel, remembered on the computer.
    /// </summary>
    public static class FendeFenPanelScale
    {
        private const string RegistryKey = "Addin_Panel_Scale";
        private static readonly float[] Steps = { 1.0f, 1.2f, 1.45f };
        /// <summary>
        /// -1 means not yet read; the first Step read loads and clamps the stored value, so a bad
        /// registry entry falls back to 0.
        /// </summary>
        private static int _step = -1;

        /// <summary>0 is the default size; higher is bigger.</summary>
        public static int Step
        {
            get
            {
                if (_step < 0)
                {
                    int parsed;
                    _step = int.TryParse(FendeFenLocalRegistry.ReadFromRegistry(RegistryKey, "0"), out parsed)
                        ? Clamp(parsed) : 0;
                }
                return _step;
            }
        }

        /// <summary>The multiplier to use when building a font.</summary>
        public static float Factor { get { return Steps[Step]; } }

        public static bool CanGrow { get { return Step < Steps.Length - 1; } }
        public static bool CanShrink { get { return Step > 0; } }

        public static void Set(int step)
        {
            // The in-memory step changes even when storing fails, so the size holds for this
            // session at least.
            _step = Clamp(step);
            try { FendeFenLocalRegistry.StoreInRegistry(RegistryKey, _step.ToString()); } catch { }
        }

        private static int Clamp(int step)
        {
            // Keeps Step a valid index into Steps: -3 becomes 0, 7 becomes 2.
            return step < 0 ? 0 : (step >= Steps.Length ? Steps.Length - 1 : step);
        }
    }
}

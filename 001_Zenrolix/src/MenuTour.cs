namespace Zenrolix;

// Menu tour state: which screen the headless main menu opens next.
public static class MenuTour
{
    public enum Step
    {
        Host,
        Join,
        SettingsChange,
        SettingsReopen,
        Play,
        Done,
    }

    /// <summary>
    /// Starts at Host; since it is static, the value lasts across scene changes within one process.
    /// </summary>
    public static Step Next { get; set; } = Step.Host;

    public static double ExpectedGlow { get; set; }
}

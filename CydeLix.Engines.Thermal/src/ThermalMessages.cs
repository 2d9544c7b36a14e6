namespace CydeLix.Engines.Thermal;

/// <summary>
/// The sentence every channel says, so an alert reads the same no matter where
/// it shows up: name the part, say the temperature, say for how long, say what
/// to check.
/// </summary>
public static class ThermalMessages
{
    public static string Temp(double c)
    {
        // Invariant culture with no decimals, so 84.6 reads "85 °C" in every locale.
        return Math.Round(c).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " °C";
    }

    public static string Duration(double seconds)
    {
        // Negative input shows as "0 seconds".
        var s = (int)Math.Round(seconds);

        // The seconds are rounded first, so 59.6 seconds becomes 60 and reads "1 minute".
        if (s < 60)
        {
            return s == 1 ? "1 second" : $"{Math.Max(s, 0)} seconds";
        }

        // Minutes are rounded to the nearest one, so 3599 seconds gives 60 minutes and reads "1
        // hour".
        var m = (int)Math.Round(s / 60d);
        if (m < 60)
        {
            return m == 1 ? "1 minute" : $"{m} minutes";
        }

        // Whole hours, with a remainder only when there is one. 3600 seconds
        // reads as "1 hour", not "60 minutes".
        var h = m / 60;
        // Example: 5400 seconds is 90 minutes, which reads "1 hour 30 minutes".
        var rest = m % 60;
        var head = h == 1 ? "1 hour" : $"{h} hours";
        return rest == 0 ? head : $"{head} {(rest == 1 ? "1 minute" : $"{rest} minutes")}";
    }

    public static string Subject(ThermalGroup g, string name)
    {
        // A name is used only for drives and for the fallback groups. Other groups ignore it.
        return g switch
        {
            ThermalGroup.Cpu => "Your CPU",
            ThermalGroup.Gpu => "Your GPU",
            ThermalGroup.Storage => string.IsNullOrWhiteSpace(name) ? "Your drive" : "Your drive " + name,
            ThermalGroup.Battery => "Your battery",
            ThermalGroup.Memory => "Your memory",
            _ => string.IsNullOrWhiteSpace(name) ? "A temperature sensor" : "The " + name + " sensor",
        };
    }

    private static string Advice(ThermalGroup g)
    {
        return g switch
        {
            ThermalGroup.Cpu or ThermalGroup.Gpu => "Check the fans or ease off the load.",
            ThermalGroup.Storage => "Check the airflow around the drive and pause large transfers.",
            ThermalGroup.Battery => "Unplug the charger or move the PC somewhere cooler.",
            _ => "Check that the vents are clear.",
        };
    }

    public static string Warning(ThermalGroup g, string name, double celsius, double sustainedSeconds)
    {
        // Example: "Your CPU has been at 91 °C for 2 minutes. Check the fans or ease off the
        // load."
        return $"{Subject(g, name)} has been at {Temp(celsius)} for {Duration(sustainedSeconds)}. {Advice(g)}";
    }

    public static string Critical(ThermalGroup g, string name, double celsius)
    {
        return $"{Subject(g, name)} reached {Temp(celsius)}, close to its safe limit. Save your work and stop heavy tasks now.";
    }
}

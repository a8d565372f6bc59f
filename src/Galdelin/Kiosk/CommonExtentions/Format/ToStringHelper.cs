/*
 * The one culture the watchdog formats with, so numbers and dates look the same on every machine.
 */
using System.Globalization;

namespace Galdelin.Kiosk.CommonExtentions.Format;

public static class ToStringHelper
{
    public static CultureInfo Culture => CultureInfo.InvariantCulture;
}

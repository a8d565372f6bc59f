/*
 * Plain holder for log settings. LogPath names the folder for log files, and
 * FilterByExcludingFromSource lists text fragments whose matching messages are kept out of the
 * file. Both are set from outside and stay null until assigned.
 */
using System.Collections.Generic;

namespace Watchdog.Configuration.Data
{
    /// <summary>
    /// Локальна конфігурація логів, що визначає шлях до файлів логів та виключення сторонніх логів.
    /// </summary>
    public class LoggerConfig
    {
        public string LogPath { get; set; }

        /// <summary>
        /// Cписок слів, або частин слів, що не будуть записуватися до файлу.
        /// Наприклад опис назв відповідає категоріям логування.
        /// Зазвичай це повідомлення від сторонніх бібліотек.
        /// </summary>
        public List<string> FilterByExcludingFromSource { get; set; }
    }
}

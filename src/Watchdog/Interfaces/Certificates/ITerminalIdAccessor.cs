/*
 * The terminal's id as its certificate names it; -1 without a certificate.
 */
namespace Watchdog.Interfaces.Certificates;

public interface ITerminalIdAccessor
{
    int TerminalId { get; }
}

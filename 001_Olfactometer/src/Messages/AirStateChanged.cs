/*
 * Immutable message record carrying two valve flags, compared by value like any record.
 */
namespace Olfactometer.Messages;

public record AirStateChanged(bool MainValve, bool ExtraValve);

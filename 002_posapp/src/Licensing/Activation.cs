/*
 * What the recovery screen asks about this PC's activation. A database that will not open for
 * want of its key (DatabaseRecovery.Trouble.NoKey) came from another PC when db.key is there but
 * its envelope, which is sealed to the PC that made it (PosKeyFormat), does not open here: a card
 * code cannot open such data, only the PC it was made on.
 */
namespace pos_app.Shared.Services
{
    public static class Activation
    {
        public static bool IsForeignMachine => PosDeviceKey.EnvelopeUnreadable;
    }
}

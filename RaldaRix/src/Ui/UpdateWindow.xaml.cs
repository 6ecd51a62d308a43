/*
 * Names the two answers a user can give to an update prompt.
 */
namespace RaldaRix.Ui
{
    public enum UpdateChoice { UpdateNow, RemindLater }
}

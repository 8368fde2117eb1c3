/*
 * Turns a numeric permission level into a parenthesised, localized role label. The most privileged
 * flag present wins, in the order Super, Admin, User, Guest, and levels matching none of them give
 * an empty string.
 */
using LDStrings = BrireTo.SDK.MimeMex;
namespace BrireTo.SDK.LorvaDex.Core
{
    public class SecurityPermHelpers
    {
        public static string GetSecurePermString(int permLevel)
        {
            string retVal = string.Empty;
            UserPermissions perm = (UserPermissions)permLevel;

            if (perm.HasFlag(UserPermissions.Super))
            {
                retVal = $"({LDStrings.Properties.Resources.GIDS_super})";
            }
            else if (perm.HasFlag(UserPermissions.Admin))
            {
                retVal = $"({LDStrings.Properties.Resources.GIDS_admin})";
            }
            else if (perm.HasFlag(UserPermissions.User))
            {
                // A plain User gets no label, the same as an unmatched level. A level with both
                // the Admin and Guest flags shows the admin text.
                retVal = string.Empty;
            }
            else if (perm.HasFlag(UserPermissions.Guest))
            {
                retVal = $"({LDStrings.Properties.Resources.GIDS_guest})";
            }
            else
            {
                retVal = string.Empty;
            }

            return retVal;
        }
    }
}

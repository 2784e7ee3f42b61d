// Stand-in for the account check, which asks a sign-in server that is not rebuilt here. It signs
// nobody in; the program goes on as it does while the check is pending.
using System.Threading.Tasks;

namespace Ixrodor
{
    public static class AccountManager
    {
        public static Task<bool> CheckAccountAsync(string userId, string password)
        {
            return Task.FromResult(false);
        }
    }
}

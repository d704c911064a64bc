/*
 * Offers an awaitable review request that finishes at once and does nothing.
 */
using System.Threading.Tasks;

public static class ReviewRequester
{
    public static Task AskAsync(bool testMode = false)
    {
        return Task.CompletedTask;
    }
}

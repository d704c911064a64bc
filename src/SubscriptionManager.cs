using System;
using eldaTor.Models;

namespace eldaTor;

/// <summary>
/// What a teacher without a role (the free plan) may make.
/// </summary>
public static class SubscriptionManager
{
    /// <summary>
    /// Classes allowed without a role: two, the same free allowance the routine list keeps.
    /// </summary>
    public const int FreeClassLimit = 2;

    /// <summary>
    /// Runs add when another class may be made. At the free limit without a role it is not run:
    /// IsRoleActiveOrTransition sends the user to sign-in or payment instead, as for routines.
    /// </summary>
    public static void RequestClassCreation(Action add)
    {
        if (ClassesManager.ClassesList.Count >= FreeClassLimit && !NavigationManager.IsRoleActiveOrTransition())
            return;
        add();
    }
}

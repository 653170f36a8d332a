/*
 * Prefix on the handbook's page open that rewrites a member's page code to its group page's code
 * through Redirect. If the browse history's top entry already shows that group, the page is
 * reloaded so that the newly selected member appears.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace Taxidermy.Handbook;

/// <summary>Relays an open of a member's page to its group page with that member selected. If the group page is
/// already the one shown, it is reloaded.</summary>
public static class HandbookGroupsOpenPatch
{
    public static void Prefix(GuiDialogHandbook __instance, ICoreClientAPI ___capi, Stack<BrowseHistoryElement> ___browseHistory, ref string pageCode)
    {
        try { if (HandbookGroupsCreatePatch.Redirect(___capi, ref pageCode) && ___browseHistory != null && ___browseHistory.Count > 0 && ___browseHistory.Peek().Page?.PageCode == pageCode) __instance.ReloadPage(); }
        catch { } // never break the handbook over a redirect
    }
}

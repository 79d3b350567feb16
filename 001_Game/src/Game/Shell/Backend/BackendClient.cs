using System;
using System.Threading.Tasks;
using UnityEngine;

namespace Game.Shell.Backend
{
    /// <summary>
    /// Store purchases as the store screen asks for them: the server's answer comes back as an HTTP
    /// style status (200 unlocked, 402 not enough funds, 409 already owned), and the unlock is
    /// remembered on this device.
    /// </summary>
    public static class BackendClient
    {
        private const string YBotSkinId = "ybot";
        private const string YBotPurchaseIntent = "skin:" + YBotSkinId;
        private const string YBotOwnedKey = "ybot_owned_local";

        public static bool yBotOwnedLocal = PlayerPrefs.GetInt(YBotOwnedKey, 0) == 1;

        /// <summary>
        /// Buys the YBOT skin through purchase-skin. Null when no answer came back (or no wallet
        /// session exists to buy with); any refusal other than funds or ownership reads as 400.
        /// </summary>
        public static async Task<int?> YBotPurchase()
        {
            // Skins are paid in CC on the server, so a purchase needs a signed-in wallet.
            if (WalletManager.Instance == null || !WalletManager.Instance.IsAuthenticated) return null;

            string refId = SupabaseClient.GetOrCreateReferenceId(YBotPurchaseIntent);
            SupabaseClient.PurchaseSkinResult r;
            try { r = await SupabaseClient.PurchaseSkinAsync(YBotSkinId, refId); }
            catch (Exception) { r = null; }
            // Without an answer the reference id is kept, so a retried tap replays this purchase
            // instead of paying twice. Any answer settles it.
            if (r == null) return null;
            SupabaseClient.ResolveReferenceId(YBotPurchaseIntent);

            if (r.ok) return 200;
            switch (r.reason_code)
            {
                case "INSUFFICIENT_FUNDS": return 402;
                case "ALREADY_OWNED":
                case "ALREADY_EQUIPPED": return 409;
                default: return 400;
            }
        }

        /// <summary>
        /// Keeps the local unlock across restarts and marks the skin owned for the screens that list
        /// skins, until the next progression pull brings the server's owned list.
        /// </summary>
        public static void SaveUnlocks()
        {
            PlayerPrefs.SetInt(YBotOwnedKey, yBotOwnedLocal ? 1 : 0);
            PlayerPrefs.Save();
            if (yBotOwnedLocal && MainMenuUI.Instance != null)
                MainMenuUI.Instance.MarkSkinOwnedLocally(YBotSkinId);
        }
    }
}

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The UI rects the tutorial can point at, by key. Screens register their buttons and cards as
/// they build them; a rebuilt card registers again under the same key and replaces the old rect.
/// </summary>
public static class TutorialAnchors
{
    private static readonly Dictionary<string, RectTransform> anchors = new Dictionary<string, RectTransform>();

    public static void Register(string key, RectTransform rect)
    {
        anchors[key] = rect;
    }

    public static bool TryGetRect(string key, out RectTransform rect)
    {
        // A rect destroyed with its screen counts as absent until its replacement registers.
        if (key != null && anchors.TryGetValue(key, out rect) && rect != null) return true;
        rect = null;
        return false;
    }

    // Keys for anchors that exist once per quest, shop card or item type.
    public static string QuestCardKey(string questId) => "QuestCard_" + questId;
    public static string TurnInKey(string questId) => "TurnIn_" + questId;
    public static string ShopBuyKey(int cardIndex) => "ShopBuy_" + cardIndex;
    public static string EquipKey(string itemName) => "Equip_" + itemName;
}

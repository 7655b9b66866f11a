using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimAdminForge.Net
{
// Per-player name tag prefixes, drawn into the chat log (Terminal.AddString) and into the floating
// chat bubble (Chat.UpdateWorldTextField). Both patches are no-ops until the player has a tag.
[HarmonyPatch]
internal static class ChatTagPatch
{
    // Match AddString by signature instead of naming one overload.
    private static System.Reflection.MethodBase TargetMethod()
    {
        foreach (var m in typeof(Terminal).GetMethods())
        {
            var ps = m.GetParameters();
            // A four-parameter overload taking a string second and a Talker.Type third is the only
            // one accepted; if none matches, null is returned and Harmony has no method to patch.
            if (m.Name == "AddString" && ps.Length == 4 && ps[1].ParameterType == typeof(string) && ps[2].ParameterType == typeof(Talker.Type))
                return m;
        }
        return null;
    }

    // m_chatBuffer/UpdateChat are private; resolve by name so a rename degrades to "no tag shown".
    private static readonly System.Reflection.FieldInfo BufferField = HarmonyLib.AccessTools.Field(typeof(Terminal), "m_chatBuffer");
    private static readonly System.Reflection.MethodInfo UpdateChatMethod = HarmonyLib.AccessTools.Method(typeof(Terminal), "UpdateChat");
    private const string NameOpen = "<color=orange>";

    private static void Postfix(Terminal __instance, Splatform.PlatformUserID user)
    {
        // The same Terminal method runs for the console, so only Chat instances are changed.
        if (!(__instance is Chat) || BufferField == null) return;
        if (!ZNet.TryGetPlayerByPlatformUserID(user, out ZNet.PlayerInfo info)) return;
        var tag = PlayerTags.For(info.m_characterID);
        if (tag == null) return;
        var buffer = BufferField.GetValue(__instance) as System.Collections.Generic.List<string>;
        if (buffer == null || buffer.Count == 0) return;
        // Only the line just added is tagged, and it is the last entry in the buffer.
        int i = buffer.Count - 1;
        string prefix = "<color=" + tag.Color + ">[" + tag.Text + "]</color> ";
        int nameAt = buffer[i].IndexOf(NameOpen, StringComparison.Ordinal);
        // Lines with no orange name span are left alone, and the Contains check stops a second
        // prefix when the same line comes through again.
        if (nameAt < 0 || buffer[i].Contains(prefix)) return;
        // The prefix goes straight after the opening colour tag, so it sits inside the orange span
        // before the name.
        buffer[i] = buffer[i].Insert(nameAt + NameOpen.Length, prefix);
        // The buffer was edited in place, so the visible chat text is rebuilt from it here.
        UpdateChatMethod?.Invoke(__instance, null);
    }
}

// Chat bubbles do not pass through AddString; UpdateWorldTextField is where a bubble's text is set.
// Only shout and ping bubbles get the tag.
[HarmonyPatch(typeof(Chat), "UpdateWorldTextField")]
internal static class ChatWorldTextTagPatch
{
    private static void Postfix(object wt)
    {
        if (wt == null) return;
        var traverse = HarmonyLib.Traverse.Create(wt);
        var type = traverse.Field("m_type").GetValue<Talker.Type>();
        // Other talker types, such as normal speech, are skipped.
        if (type != Talker.Type.Shout && type != Talker.Type.Ping) return;

        UserInfo userInfo = traverse.Field("m_userInfo").GetValue<UserInfo>();
        if (userInfo == null || !ZNet.TryGetPlayerByPlatformUserID(userInfo.UserId, out ZNet.PlayerInfo info)) return;

        var tag = PlayerTags.For(info.m_characterID);
        if (tag == null) return;

        var textTraverse = traverse.Field("m_textMeshField").Property("text");
        string raw = textTraverse.GetValue<string>();
        string prefix = "<color=" + tag.Color + ">[" + tag.Text + "]</color> ";
        // Because the text is set on every update, the StartsWith check keeps the prefix from
        // stacking up each frame.
        if (string.IsNullOrEmpty(raw) || raw.StartsWith(prefix, StringComparison.Ordinal)) return;
        textTraverse.SetValue(prefix + raw);
    }
}
}

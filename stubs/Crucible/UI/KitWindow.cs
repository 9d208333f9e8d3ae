// Stand-in replacement for Crucible (the maker's library, not served): written only from Barter's calls.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI;

/// <summary>A panel on the kit canvas, centred on the screen; a modal one dims and blocks what lies behind.</summary>
public sealed class KitWindow
{
    private static readonly Dictionary<string, KitWindow> windows = new Dictionary<string, KitWindow>();
    private readonly GameObject blocker;

    private KitWindow(string id, RectTransform panel, GameObject blocker)
    {
        Id = id;
        Panel = panel;
        this.blocker = blocker;
    }

    public string Id { get; }
    /// <summary>The window's own RectTransform: content goes here, placed from its top-left.</summary>
    public RectTransform Panel { get; }
    public bool IsOpen => Panel != null && Panel.gameObject.activeSelf;

    /// <summary>
    /// Makes the window named id (replacing an older one of that id), hidden unless startOpen.
    /// Null where the process shows no UI.
    /// </summary>
    public static KitWindow Create(string id, Vector2 size, string title, bool modal, bool startOpen)
    {
        if (!CyribexHeadless.AllowsUi || string.IsNullOrEmpty(id)) return null;
        if (windows.TryGetValue(id, out KitWindow old)) old.Destroy();

        RectTransform root = KitCanvas.Root;
        GameObject blocker = null;
        if (modal)
        {
            blocker = KitCanvas.Child(root, id + "_blocker");
            KitCanvas.Fill((RectTransform)blocker.transform, 0f);
            blocker.AddComponent<Image>().color = KitSkin.Blocker;
        }
        GameObject holder = KitCanvas.Child(root, id);
        var panel = (RectTransform)holder.transform;
        panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(.5f, .5f);
        panel.anchoredPosition = Vector2.zero;
        panel.sizeDelta = size;
        holder.AddComponent<Image>().color = KitSkin.Panel;
        if (title != null)
            KitCanvas.Place((RectTransform)KitCanvas.Text(panel, "title", title, 22f, KitSkin.Text,
                TMPro.TextAlignmentOptions.Top, false).transform, new Vector2(0f, 8f), new Vector2(size.x, 30f));

        var window = new KitWindow(id, panel, blocker);
        windows[id] = window;
        window.Show(startOpen);
        return window;
    }

    public void Open()
    {
        if (Panel == null) return;
        Show(true);
        blocker?.transform.SetAsLastSibling();
        Panel.SetAsLastSibling();
    }

    public void Close()
    {
        if (Panel == null) return;
        EventSystem events = EventSystem.current;
        if (events != null && events.currentSelectedGameObject != null)
            for (Transform at = events.currentSelectedGameObject.transform; at != null; at = at.parent)
                if (at == Panel) { events.SetSelectedGameObject(null); break; }
        Show(false);
    }

    public void Destroy()
    {
        if (windows.TryGetValue(Id, out KitWindow known) && ReferenceEquals(known, this)) windows.Remove(Id);
        if (blocker != null) Object.Destroy(blocker);
        if (Panel != null) Object.Destroy(Panel.gameObject);
    }

    private void Show(bool shown)
    {
        if (blocker != null) blocker.SetActive(shown);
        Panel.gameObject.SetActive(shown);
    }
}

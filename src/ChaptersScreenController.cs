/*
 * Drives the chapter-select screen. PopulateAsync fills a horizontal strip of thumbnails, one per
 * validMaps entry up to the furthest zone and scene reached, and loads any missing sprites from
 * Resources. Update watches the UI selection; when another chapter thumbnail is selected,
 * OnChapterHoverRoutine adjusts button navigation and slides the strip so that thumbnail lands at
 * the strip's local origin. OnChapterSelected starts a new game at the selected map through
 * GameDirector. The selected position is kept in static fields, so it carries over between visits.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

using System.Collections;
using System.Collections.Generic;

using BlackTheFall;

public class ChaptersScreenController : MonoBehaviour
{
    public static ChaptersScreenController Instance
    {
        get { return _instance; }
    }

    [Space]
    public RectTransform content;
    public RectTransform contentImg;

    [Space]
    public MainMenuController mainMenu;
    public UIPanel loadingScreen;

    public GameObject waitIcon;
    public GameObject imagesParent;

    /// <summary>
    /// Entries are (zone, scene) pairs, expected in zone-then-scene order; PopulateAsync stops at
    /// the first one past the progress reached.
    /// </summary>
    [HideInInspector]
    public List<Vector2> validMaps = new List<Vector2>();

    /// <summary>
    /// Cache parallel to validMaps and indexed the same way; null marks a sprite that is not loaded
    /// yet or failed to load.
    /// </summary>
    List<Sprite> sprites = new List<Sprite>();

    /// <summary>
    /// Static, so the last selected thumbnail index survives this screen being destroyed and
    /// recreated; -1 means nothing has been selected yet.
    /// </summary>
    static int prevIndex = -1;
    static int index = -1;
    GameObject selectedItem;

    int contentSpacing = 120;
    float slideTime = 0.5f; // In seconds

    UIPanel thisPanel;
    bool forceUpdateSlider;

    static ChaptersScreenController _instance;

    void Awake()
    {
        _instance = this;

        thisPanel = GetComponent<UIPanel>();

        forceUpdateSlider = true; // Make sure the slider is correct at least once
    }

    void Update()
    {
        selectedItem = EventSystem.current.currentSelectedGameObject;
        // Only objects named chapter count; their sibling index in content equals their index in
        // validMaps.
        if (selectedItem && selectedItem.name == "chapter")
        {
            int newIndex = selectedItem.transform.GetSiblingIndex();

            if (newIndex != index || forceUpdateSlider)
            {
                prevIndex = index;
                index = newIndex;

                UpdateSlider();

                forceUpdateSlider = false;
            }
        }
    }

    void OnDisable()
    {
        // Stopping by name only halts coroutines that were started by name, which is how both are
        // started here.
        StopCoroutine("OnChapterHoverRoutine");
        StopCoroutine("PopulateAsync");
    }

    public void Show()
    {
        StopCoroutine("PopulateAsync");
        StartCoroutine("PopulateAsync");

        UIManager.Instance.ShowPanel(thisPanel);
    }

    public void OnChapterSelected()
    {
        if (MainMenuController.GameStartSanityCheck() == false)
        {
            return;
        }

        if (GameDirector.State == GAME_STATES.LOADING)
        {
            return; // Check that it hasn't been pressed yet
        }

        if (mainMenu)
        {
            mainMenu.UnregisterCallbacks();
        }

        if (loadingScreen)
        {
            UIManager.Instance.ShowPanel(loadingScreen);
        }

        // x holds the zone id and y the scene id.
        Vector2 zoneMap = validMaps[index];
        Print("Selected | Zone " + (int)zoneMap.x + "| Scene " + (int)zoneMap.y + "| " + BlackTheFall.SceneLoadOverride.maps[FindGlobalIndexOfMap(zoneMap)]);

        GameDirector.NewGame((int)zoneMap.x, (int)zoneMap.y);
    }

    IEnumerator PopulateAsync()
    {
        var maxZone = BlackTheFall.GameDataManager.Instance.SpawnData.MaxZoneID;
        var maxScene = BlackTheFall.GameDataManager.Instance.SpawnData.MaxSceneID;

        bool waiting = false;

        // Load list of thumbnails and give them some meaningful aspect
        int i = 0;
        for (; i < validMaps.Count; i++)
        {
            var mapId = validMaps[i];
            // Example: with furthest progress at zone 2 scene 3, the map (2,3) is shown, but (2,4)
            // or (3,1) ends the list.
            if (mapId.x > maxZone || (mapId.x == maxZone && mapId.y > maxScene))
            {
                break;
            }

            if (i == sprites.Count || (sprites[i] == null)) // Avoid loading the same sprite twice
            {
                // Resource names use the map's position in SceneLoadOverride.mapIds plus one, so
                // the map at position 0 loads Chapters/chaper_1.
                ResourceRequest resource = Resources.LoadAsync<Sprite>("Chapters/chaper_" + (FindGlobalIndexOfMap(mapId) + 1));
                while (!resource.isDone)
                {
                    if (!waiting)
                    {
                        waitIcon.SetActive(true);
                        imagesParent.SetActive(false);

                        waiting = true; // Only enable in case there's a load
                    }

                    yield return null;
                }

                // A new slot is appended only when this index is one past the end of the cache.
                if (i == sprites.Count)
                    sprites.Add(null);
                sprites[i] = resource.asset as Sprite;
            }

            if (sprites[i] == null)
                Print("Couldn't load sprite <" + (FindGlobalIndexOfMap(mapId) + 1) + ">");

            // A missing sprite still gets its thumbnail, so thumbnails stay in validMaps order.
            {
                Image img;
                if (i < content.childCount)
                {
                    img = content.GetChild(i).GetComponent<Image>();
                }
                else
                {
                    // New thumbnails are cloned from contentImg and renamed chapter so Update
                    // recognises them. Each is placed one image width plus 120 units to the right
                    // of the previous thumbnail.
                    img = Instantiate(contentImg.gameObject, content).GetComponent<Image>();
                    img.rectTransform.name = "chapter";
                    img.rectTransform.localPosition = img.rectTransform.localPosition.WithX(content.GetChild(i - 1).GetComponent<RectTransform>().localPosition.x + img.rectTransform.rect.width + contentSpacing);
                }

                img.sprite = sprites[i];
            }
        }

        // Prune elements that aren't available
        int childCount = content.childCount;
        // Children beyond the last shown map are removed.
        for (; childCount > i; childCount--)
        {
            Destroy(content.GetChild(childCount - 1).gameObject);
        }

        waitIcon.SetActive(false);
        imagesParent.SetActive(true);

        // Fill in first element selector
        GameObject selectChapter = content.GetChild(Mathf.Clamp(index, 0, content.childCount - 1)).gameObject;

        // After a visible load, the selection is set directly one frame later; otherwise the
        // thumbnail becomes the panel's default selection.
        if (waiting)
        {
            yield return null; // Give engine some time to process before selecting.

            EventSystem.current.SetSelectedGameObject(selectChapter);
        }
        else
        {
            thisPanel.defaultSelected = selectChapter;
        }
    }

    //< Animation and Nav for the current selected element
    void UpdateSlider()
    {
        StopCoroutine("OnChapterHoverRoutine");
        StartCoroutine("OnChapterHoverRoutine");
    }

    IEnumerator OnChapterHoverRoutine()
    {
        // Uses the static index, so Update must have set it before this runs.
        GameObject selected = content.GetChild(index).gameObject;
        RectTransform selectedRect = selected.GetComponent<RectTransform>();

        // Set current navigation as automatic
        Button selectedButt = selected.GetComponent<Button>();
        Navigation nav = selectedButt.navigation;
        nav.mode = Navigation.Mode.Automatic;

        selectedButt.navigation = nav;

        // Set previous navigation as horizontal only
        if (prevIndex >= 0 && prevIndex < content.childCount && prevIndex != index)
        {
            Button prevButt = content.GetChild(prevIndex).GetComponent<Button>();
            // Reuses the same Navigation value with only the mode changed.
            nav.mode = Navigation.Mode.Horizontal;

            prevButt.navigation = nav;
        }

        Vector2 contentPos = content.localPosition;
        Vector2 targetPos = content.localPosition;
        // The target is the content x that moves the selected thumbnail to the content's origin.
        targetPos.x = -1 * selectedRect.localPosition.x;

        float time = 0.0f;
        float lerp = 0.0f;
        while (time < slideTime)
        {
            lerp = time / slideTime;             // Normalize time range w.r.t. slideTime
            // Example: 0.25 s into the 0.5 s slide, lerp is 0.5, and sin(pi/4) covers about 0.71
            // of the distance.
            lerp = Mathf.Sin(lerp * Mathf.PI / 2.0f); // Sine ease-out that smooths the animation at the end

            content.localPosition = Vector2.Lerp(contentPos, targetPos, lerp);

            yield return null;

            time += Time.deltaTime;
        }
    }

    /// <summary>
    /// Linear search of SceneLoadOverride.mapIds; returns -1 and logs when the pair is absent.
    /// </summary>
    int FindGlobalIndexOfMap(Vector2 mapID)
    {
        int validIndex = -1;
        for (int i = 0; i < BlackTheFall.SceneLoadOverride.mapIds.Length; i++)
        {
            if (mapID == BlackTheFall.SceneLoadOverride.mapIds[i])
            {
                validIndex = i;
                break;
            }
        }

        if (validIndex == -1)
        {
            Print("ERROR : Couldn't find valid map index of " + mapID);
            return -1;
        }

        return validIndex;
    }

    /// <summary>
    /// Every message, including the informational selection log, is written as an error.
    /// </summary>
    void Print(string message)
    {
        Debug.LogError("[Chapters Menu] " + message);
    }
}

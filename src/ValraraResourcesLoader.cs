/*
 * Loads the asset bundles listed in valrara//resources.txt at startup and exposes their contents
 * through static lookups. Awake starts a coroutine that hides every canvas, reads the
 * semicolon-separated list, and fetches each entry ending in .dempresources through WWW from
 * valrara/resources under the current directory. Each bundle that loads is stored with its URL in
 * a static list shared by all instances and only ever appended to. While the coroutine runs, OnGUI
 * draws a full-screen progress window; when it ends, the canvases return and
 * ValraraMaestro.m_maestro.OnResourcesLoaded is called.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Valrara.Multiplayer
{
  /// <summary>
  /// Pairs a loaded bundle with the URL it was fetched from; getGameResources matches on that URL.
  /// </summary>
  public class LoadedBundles
  {
    public AssetBundle m_assetBundle;
    public string m_from;
    public LoadedBundles()
    {

    }
    public LoadedBundles(AssetBundle bundles, string from)
    {
      this.m_assetBundle = bundles;
      this.m_from = from;
    }
  }
  public class ValraraResourcesLoader : MonoBehaviour
  {
    public string m_stateText = "";
    public string m_resourceText = "";
    static List<LoadedBundles> loadedGameBundles = new List<LoadedBundles>();

    /// <summary>
    /// Sums the asset names of every loaded bundle: with bundles of 3 and 5 assets it returns 8,
    /// because the postfix increment happens after the value is taken.
    /// </summary>
    public static int GeGametAssetsCount()
    {
      int _outputLenght = 0;
      foreach (var item in loadedGameBundles)
      {
        _outputLenght += item.m_assetBundle.GetAllAssetNames().Length;
      }

      return _outputLenght++;
    }

    /// <summary>
    /// Loads every asset of every bundle on each read, so each access builds a new array.
    /// </summary>
    public static Object[] allGameResources
    {
      get
      {
        List<Object> obj = new List<Object>();
        foreach (var item in loadedGameBundles)
        {
          obj.AddRange(item.m_assetBundle.LoadAllAssets());
        }
        return obj.ToArray();
      }
    }

    public static GameObject[] allGamePrefabResources
    {
      get
      {
        List<GameObject> obj = new List<GameObject>();
        foreach (var item in loadedGameBundles)
        {
          obj.AddRange(item.m_assetBundle.LoadAllAssets<GameObject>());
        }
        return obj.ToArray();
      }
    }

    /// <summary>
    /// Matches the full file URL stored at load time, not the bare entry name; returns the first
    /// match or null.
    /// </summary>
    public static LoadedBundles getGameResources(string from)
    {
      foreach (var item in loadedGameBundles)
      {
        if (item.m_from == from)
        {
          return item;
        }
      }
      return null;
    }

    /// <summary>
    /// Searches bundles in load order and loads from the first one that contains the name; returns
    /// null when none does.
    /// </summary>
    public static Object getAsset(string name)
    {
      foreach (var item in loadedGameBundles)
      {
        if (item.m_assetBundle.Contains(name))
        {
          return item.m_assetBundle.LoadAsset(name);
        }
      }
      return null;
    }

    /// <summary>
    /// True from the start of Load until just before OnResourcesLoaded; OnGUI draws the loading
    /// window only while it is set.
    /// </summary>
    public static bool isLoadingResources { get; private set; }

    private void Awake()
    {
      StartCoroutine(Load());
    }
    IEnumerator Load()
    {
      // Only the canvases found here are re-enabled at the end; any created during loading are
      // left as they are.
      var canvases = FindObjectsOfType<Canvas>();
      foreach (var item in canvases)
      {
        DebugPlus.Log("Canvas: " + item.name);
        item.gameObject.SetActive(false);
      }

      DebugPlus.Log("ResourcesLoader. Start!");

      isLoadingResources = true;
      m_stateText = "Initializing.";
      yield return new WaitForEndOfFrame();
      yield return new WaitForSeconds(0.1f);
      //LoadResource
      string patch = "valrara//resources.txt";
      if (File.Exists(patch))
      {
        StreamReader reader = File.OpenText(patch);
        string value = reader.ReadToEnd();
        reader.Close();

        // Skipped entries still count toward the total in the progress text: for
        // "a.dempresources;b.txt" the first entry shows "Loading resource 1 of 2".
        string[] files = value.Split(';');
        for (int i = 0; i < files.Length; i++)
        {
          var item = files[i];
          if (item.EndsWith(".dempresources"))
          {
            string wwwPatch = "file:///" + System.Environment.CurrentDirectory + "//valrara/resources/" + item;

            m_resourceText = item;
            m_stateText = "Loading resource " + (i + 1) + " of " + files.Length;
            DebugPlus.Log("Trying to load resource: " + wwwPatch);
            WWW www = new WWW(wwwPatch);
            yield return www;

            // A load error is only logged; the loop goes on to the next entry.
            if (!string.IsNullOrEmpty(www.error))
            {
              DebugPlus.LogError("WWWERROR: " + www.error);
            }
            // A bundle that failed to load is not added, so the lookups above see loaded bundles only.
            yield return www.assetBundle;
            if (www.assetBundle != null)
              loadedGameBundles.Add(new LoadedBundles(www.assetBundle, wwwPatch));
            www.Dispose();
            DebugPlus.Log("Resource " + wwwPatch + " done!");
            m_resourceText = string.Empty;
            yield return new WaitForSeconds(0.1f);
          }
        }
      }
      else
      {
        DebugPlus.LogError("Resources txt file not exist.");
      }

      m_stateText = "Done.";
      yield return new WaitForSeconds(0.1f);
      foreach (var item in canvases)
      {
        item.gameObject.SetActive(true);
      }
      isLoadingResources = false;
      DebugPlus.Log("ResourcesLoader. Done!");

      // Reached after loading ends whether or not the list file existed or any bundle loaded.
      ValraraMaestro.m_maestro.OnResourcesLoaded();
    }

    private void OnGUI()
    {
      if(isLoadingResources)
      {
        GUI.Window(20, new Rect(0,0,Screen.width, Screen.height), LoadWindow, "Valrara For Raft (Demon Multiplayer)");
      }
    }
    private void LoadWindow(int _value)
    {
      GUI.skin.box.alignment = TextAnchor.MiddleCenter;
      int _width = 300;
      int _height = 200;
      // Centres a 300 by 200 box; on a 1920 by 1080 screen its top-left corner is at (810, 440).
      Rect currentRect = new Rect(Screen.width / 2 - _width / 2, Screen.height / 2 - _height / 2, _width, _height);
      GUI.Box(currentRect, string.Empty);
      GUILayout.BeginArea(currentRect);
      {
        GUILayout.Box("Valrara Initializing.");
        GUILayout.Box(m_stateText, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
        GUILayout.Box(m_resourceText);
      }
      GUILayout.EndArea();
    }
  }
}

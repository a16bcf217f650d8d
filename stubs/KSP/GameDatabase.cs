// Stand-in for the game KSP: its database of loaded files (textures and cfg nodes) and the cfg
// text format, written from how PlanetFocus calls them. Not KSP's code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class ConfigNode
{
    public string name = "";
    private readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    private readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name) { this.name = name; }

    public string GetValue(string key)
    {
        foreach (KeyValuePair<string, string> value in values)
        {
            if (value.Key == key) return value.Value;
        }
        return null;
    }

    public ConfigNode GetNode(string nodeName)
    {
        return nodes.Find(node => node.name == nodeName);
    }

    public ConfigNode[] GetNodes()
    {
        return nodes.ToArray();
    }

    /// <summary>
    /// Reads cfg text: nodes "NAME { ... }" (the brace may stand on the next line), values
    /// "key = value" and "//" comments. The result is an unnamed root holding the top-level nodes.
    /// </summary>
    public static ConfigNode Parse(string text)
    {
        ConfigNode root = new ConfigNode("root");
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        ConfigNode current = root;
        string pendingName = null;
        foreach (string rawLine in text.Split('\n'))
        {
            string line = rawLine;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) line = line.Substring(0, comment);
            line = line.Trim();
            while (line.Length > 0)
            {
                int brace = line.IndexOfAny(new[] { '{', '}' });
                string head = (brace < 0 ? line : line.Substring(0, brace)).Trim();
                if (head.Length > 0)
                {
                    int equals = head.IndexOf('=');
                    if (equals >= 0)
                    {
                        current.values.Add(new KeyValuePair<string, string>(head.Substring(0, equals).Trim(), head.Substring(equals + 1).Trim()));
                        pendingName = null;
                    }
                    else
                    {
                        pendingName = head;
                    }
                }
                if (brace < 0) break;
                if (line[brace] == '{')
                {
                    ConfigNode child = new ConfigNode(pendingName ?? "");
                    current.nodes.Add(child);
                    open.Push(current);
                    current = child;
                }
                else if (open.Count > 0)
                {
                    current = open.Pop();
                }
                pendingName = null;
                line = line.Substring(brace + 1).Trim();
            }
        }
        return root;
    }
}

public class GameDatabase
{
    private readonly List<ConfigNode> configs = new List<ConfigNode>();

    public static GameDatabase Instance { get; private set; } = new GameDatabase();

    /// <summary>Reads every cfg file under GameData, as the game does while it loads.</summary>
    public static void Load(string gameData)
    {
        GameDatabase database = new GameDatabase();
        if (Directory.Exists(gameData))
        {
            foreach (string path in Directory.GetFiles(gameData, "*.cfg", SearchOption.AllDirectories))
            {
                if (path.IndexOf(Path.DirectorySeparatorChar + "PluginData" + Path.DirectorySeparatorChar, StringComparison.Ordinal) < 0)
                {
                    database.configs.AddRange(ConfigNode.Parse(File.ReadAllText(path)).GetNodes());
                }
            }
        }
        Instance = database;
    }

    public ConfigNode[] GetConfigNodes(string typeName)
    {
        return configs.FindAll(node => node.name == typeName).ToArray();
    }

    /// <summary>The image GameData/url.png or .jpg, named after the url's last part; null if absent.</summary>
    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        // This stub reads the file from disk on every call, looks only for .png and .jpg, and
        // ignores asNormalMap; the game hands out textures it loaded at startup, and it reads more
        // formats.
        string basePath = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", url.Replace('/', Path.DirectorySeparatorChar));
        foreach (string extension in new[] { ".png", ".jpg" })
        {
            if (File.Exists(basePath + extension))
            {
                Texture2D texture = new Texture2D(2, 2);
                if (!texture.LoadImage(File.ReadAllBytes(basePath + extension), false))
                {
                    return null;
                }
                texture.name = url.Substring(url.LastIndexOf('/') + 1);
                return texture;
            }
        }
        return null;
    }
}

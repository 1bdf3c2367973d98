// Stand-in for Valheim (the game): a reference to an asset by name that is loaded on demand (the game's asset bundles are GamePrefabs here).
using UnityEngine;

public partial struct SoftReference<T> where T : Object
{
    string m_name;
    T m_asset;

    public SoftReference(string name) { m_name = name; m_asset = null; }

    public bool IsValid => !string.IsNullOrEmpty(m_name);
    public string Name => m_name;

    // The loaded asset; null until Load() found it.
    public T Asset => m_asset;

    public void Load()
    {
        if (m_asset == null && IsValid) m_asset = GamePrefabs.Get(m_name) as T;
    }

    public override string ToString() => m_name ?? "(invalid)";
}

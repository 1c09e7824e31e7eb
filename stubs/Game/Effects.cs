// Stand-in for the game's EffectList (EffectData), ZSFX and TimedDestruction: effects are spawned from their prefabs, sounds play on an AudioSource.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_scale;
    }

    // Every enabled effect (of the variant) is made at the position; attached ones follow the parent.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID parentZDO = default)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null || (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant)) continue;
            GameObject go = Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_scale) go.transform.localScale *= scale;
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minVol = 1f, m_maxVol = 1f, m_minPitch = 1f, m_maxPitch = 1f;
    public bool m_playOnAwake = true;

    private void Start() { if (m_playOnAwake) Play(); }

    // One of the clips, at a volume and pitch drawn from the ranges.
    public void Play()
    {
        if (m_audioClips.Length == 0) return;
        AudioSource a = GetComponent<AudioSource>() ?? gameObject.AddComponent<AudioSource>();
        a.clip = m_audioClips[UnityEngine.Random.Range(0, m_audioClips.Length)];
        a.volume = UnityEngine.Random.Range(m_minVol, m_maxVol);
        a.pitch = UnityEngine.Random.Range(m_minPitch, m_maxPitch);
        a.Play();
    }
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    private float m_time;

    private void Update()
    {
        if ((m_time += Time.deltaTime) < m_timeout) return;
        if (ZNetScene.instance != null && GetComponent<ZNetView>() != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
        enabled = false;
    }
}

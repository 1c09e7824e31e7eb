// Stand-in for the game's visitors (Odin, the ravens, the valkyrie, traders) and the creature and world parts the code only looks for.
using UnityEngine;

public class Odin : MonoBehaviour { }
public class Raven : MonoBehaviour
{
    public bool m_isMunin;
    public GameObject m_visual, m_exclamation;
    public EffectList m_despawnEffect = new EffectList();
}
public class Valkyrie : MonoBehaviour { }
public class Trader : MonoBehaviour { public string m_name = ""; }
public class Tameable : MonoBehaviour { }
public class Growup : MonoBehaviour { }
public class Procreation : MonoBehaviour { }
public class CharacterTimedDestruction : MonoBehaviour { }
public class Ragdoll : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
public class Fish : MonoBehaviour { }

// Stand-in for the game Valheim (assembly_valheim): type skeletons, filled from the mod's callers.
using UnityEngine;

public interface IDestructible { }
public interface Interactable { }
public interface Hoverable { }
public class Character : MonoBehaviour { public void Damage(HitData hit) { } }
public class Humanoid : Character { public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true) { return false; } }
public class Player : Humanoid { public void GetTotalFoodValue(out float hp, out float stamina, out float eitr) { hp = stamina = eitr = 0; } }
public class BaseAI : MonoBehaviour { }
public class VisEquipment : MonoBehaviour { public void SetHairItem(string name) { } public void SetHairColor(Vector3 c) { } }
public class HitData { public struct DamageTypes { } }
public struct ZDOID { }
public class ZDO { }
public class ZNetView : MonoBehaviour { }
public class ZPackage { }
public class GameCamera : MonoBehaviour { }
public class InventoryGui : MonoBehaviour { }
public class ItemDrop : MonoBehaviour { public class ItemData { public class SharedData { } } }
public class MusicMan : MonoBehaviour { }
public class Heightmap : MonoBehaviour { public enum Biome { None } }
public class Container : MonoBehaviour { }
public class Skills : MonoBehaviour { public enum SkillType { None } }
public class Minimap : MonoBehaviour { }
public class Game : MonoBehaviour { }

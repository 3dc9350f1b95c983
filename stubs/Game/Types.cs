// Stand-in for the game's own classes: every type the parts name, with its base, declared once here.
// The members live in the other files of this folder (partial declarations), each file after the part it serves.
using UnityEngine;

public partial class Aoe : MonoBehaviour { }
public partial class ArmorStand : MonoBehaviour { }
public partial struct AssetRef { }
public partial class Attack { }
public partial class Beacon : MonoBehaviour { }
public partial class Bed : MonoBehaviour { }
public partial class Beehive : MonoBehaviour { }
public partial class BiomeSectorInfo { }
public partial class CamShaker : MonoBehaviour { }
public partial class Chair : MonoBehaviour { }
public partial class Character : MonoBehaviour { }
public partial class Humanoid : Character { }
public partial class Player : Humanoid { }
public partial class Terminal : MonoBehaviour
{
    public partial class ConsoleCommand { }
    public partial class ConsoleEventArgs { }
}
public partial class Console : Terminal { }
public partial class Container : MonoBehaviour { }
public partial class CookingStation : MonoBehaviour { }
public partial class CraftingStation : MonoBehaviour { }
public partial class Demister : MonoBehaviour { }
public partial class Destructible : MonoBehaviour { }
public partial class Door : MonoBehaviour { }
public static partial class DUtils { }
public partial class EffectArea : MonoBehaviour { }
public partial class EffectList
{
    public partial class EffectData { }
}
public partial class EnvMan : MonoBehaviour { }
public partial class EnvSetup { }
public partial class Fermenter : MonoBehaviour { }
public partial class Fireplace : MonoBehaviour { }
public partial class Fish : MonoBehaviour { }
public partial class Game : MonoBehaviour { }
public partial class Heightmap : MonoBehaviour { }
public partial class Hud : MonoBehaviour { }
public partial class Inventory { }
public partial class InventoryElement { }
public partial class InventoryGrid : MonoBehaviour { }
public partial class InventoryGui : MonoBehaviour { }
public partial interface ISocket { }
public partial class ItemDrop : MonoBehaviour
{
    public partial class ItemData
    {
        public partial class SharedData { }
    }
}
public partial class ItemStand : MonoBehaviour { }
public partial class LightFlicker : MonoBehaviour { }
public partial class LightLod : MonoBehaviour { }
public partial class Localization { }
public partial class Location : MonoBehaviour { }
public partial class LocationProxy : MonoBehaviour { }
public partial class LuredWisp : MonoBehaviour { }
public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}
public partial class MineRock : MonoBehaviour { }
public partial class MineRock5 : MonoBehaviour { }
public partial class Minimap : MonoBehaviour
{
    public partial class LocationSpriteData { }
    public partial class PinData { }
    public partial class PinNameData { }
}
public partial class ObjectDB : MonoBehaviour { }
public partial class Pickable : MonoBehaviour { }
public partial class Piece : MonoBehaviour
{
    public partial class Requirement { }
}
public partial class Plant : MonoBehaviour { }
public partial struct PlatformUserID { }
public partial class PlayerProfile { }
public partial class PrivateArea : MonoBehaviour { }
public partial class RandomFlyingBird : MonoBehaviour { }
public partial class Recipe : ScriptableObject { }
public partial class ResourceRoot : MonoBehaviour { }
public partial class StatusEffect : ScriptableObject { }
public partial class SE_Demister : StatusEffect { }
public partial class SE_Shield : StatusEffect { }
public partial class SEMan { }
public partial class Ship : MonoBehaviour { }
public partial class Sign : MonoBehaviour { }
public partial class Smelter : MonoBehaviour { }
public partial class SpawnArea : MonoBehaviour { }
public partial class StationExtension : MonoBehaviour { }
public static partial class StringExtensionMethods { }
public partial class TeleportWorld : MonoBehaviour { }
public partial class TerrainComp : MonoBehaviour { }
public partial class TextInput : MonoBehaviour { }
public partial interface TextReceiver { }
public partial class TimedDestruction : MonoBehaviour { }
public partial class TombStone : MonoBehaviour { }
public partial class TreeBase : MonoBehaviour { }
public partial class TreeLog : MonoBehaviour { }
public partial class UIGamePad : MonoBehaviour { }
public partial class UserInfo { }
public static partial class Utils { }
public partial struct Vector2i { }
public partial struct Vector2s { }
public partial class WearNTear : MonoBehaviour { }
public partial class World { }
public partial class WorldGenerator { }
public partial class ZDO { }
public partial struct ZDOID { }
public partial class ZDOMan { }
public static partial class ZDOVars { }
public partial class ZInput { }
public partial class ZNet : MonoBehaviour { }
public partial class ZNetPeer { }
public partial class ZNetScene : MonoBehaviour { }
public partial class ZNetView : MonoBehaviour { }
public partial class ZoneLocation { }
public partial class ZoneSystem : MonoBehaviour
{
    public partial struct LocationInstance { }
    public partial struct SectorIndex { }
}
public partial class ZPackage { }
public partial class ZRoutedRpc { }
public partial class ZRpc { }
public partial class ZSFX : MonoBehaviour { }
public partial class ZSyncTransform : MonoBehaviour { }

namespace Common
{
    public partial struct SimulationDistance { }
}

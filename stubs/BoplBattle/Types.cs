// Stand-in for Bopl Battle's Assembly-CSharp: the game types Freeze Ray Plus uses, declared here;
// their members live in the other files of this folder. Not the game's code.
using UnityEngine;

public abstract partial class MonoUpdatable : MonoBehaviour { }
public partial class AnimateGround : MonoUpdatable { }
public partial class AnimateRotation : MonoUpdatable { }
public partial class Beam : MonoUpdatable { }
public partial class Drill : MonoUpdatable { }
public partial class Explosion : MonoUpdatable { }
public partial class MeteorSmash : MonoUpdatable { }
public partial class Missile : MonoUpdatable { }
public partial class RocketEngine : MonoUpdatable { }
public partial class RopeAttachment : MonoUpdatable { }
public partial class SparkShot : MonoUpdatable { }
public partial class TeleportIndicator : MonoUpdatable { }
public partial class SlimeController : MonoUpdatable { }
public partial class PlayerBody : MonoUpdatable { }
public partial class Arrow : MonoUpdatable { }
public partial class PlayerPhysics : MonoUpdatable { }
public partial class SpikeAttack : MonoUpdatable { }
public partial class Spike : MonoUpdatable { }
public partial class SimpleSparkNode : MonoUpdatable { }
public partial class FlammableSmoke : MonoUpdatable { }
public partial class BlackHole : MonoUpdatable { }
public partial class Grenade : MonoUpdatable { }
public partial class GrenadeExplode : MonoUpdatable { }
public partial class Item : MonoUpdatable { }
public partial class BoplBody : MonoUpdatable { }
public partial class ShootScaleChange : MonoUpdatable { }
public partial class ShootDuplicator : MonoUpdatable { }
public partial class ShootQuantum : MonoUpdatable { }
public partial class MachoThrow2 : MonoUpdatable { }
public partial class RevivePositionIndicator : MonoUpdatable { }
public partial class StretchableLightning : MonoUpdatable { }
public partial class SmokeGrenadeExplode2 : MonoUpdatable { }
public partial class ScaleChanger : MonoUpdatable { }
public partial class Mine : MonoUpdatable { }
public partial class Orb : MonoUpdatable { }
public partial class Projectile : MonoUpdatable { }
public partial class Hitbox : MonoUpdatable { }
public partial class BounceBall : MonoUpdatable { }
public partial class BeamObject : MonoUpdatable { }
public partial class RopeHook : MonoUpdatable { }
public partial class RopeBody : MonoUpdatable { }
public partial class PlayerCollision : MonoUpdatable { }
public partial class Ability : MonoUpdatable { }
public partial class AbilityMonoBehaviour : MonoUpdatable { }
public partial class ShakablePlatform : MonoUpdatable { }
public partial class Boulder : MonoUpdatable { }
public partial class SpriteAnimator : MonoUpdatable { }
public partial class SteamManager : MonoBehaviour { }
public partial class AbilityGrid : MonoBehaviour { }
public partial class AbilityGridEntry : MonoBehaviour { }
public partial class AudioManager : MonoBehaviour { }
public partial class ShakableCamera : MonoBehaviour { }
public partial class FixTransform : MonoBehaviour { }
public partial class DPhysicsBox : DPhysicsCollider { }
public partial class DPhysicsCircle : DPhysicsCollider { }
public partial class DPhysicsRoundedRect : DPhysicsCollider { }
public partial class StickyRoundedRectangle : MonoUpdatable { }
public partial class InterruptableAudio : MonoBehaviour { }
public partial class NamedSpriteList : ScriptableObject { }
public partial class LocalizationTable : ScriptableObject { }
public partial class NamedSprite { }
public partial class Player { public partial class InputProfile { } }
public partial class PlayerHandler { }
public partial class PlayerInfo { }
public partial class DetPhysics { }
public static partial class Updater { }
public static partial class GameTime { }
public partial struct PhysicsParent { }
public partial struct PhysicsBody { }
public partial struct RaycastInformation { }
public partial struct CollisionInformation { }
public partial struct CollisionManifold { }
public partial interface IPhysicsCollider { }
public partial interface IShape { }
public partial interface IPlayerIdHolder { }
public partial interface IGun { }
public enum PlatformType { DEFAULT, SLIPPERY, ice, Big, Plain }
public enum BeamState { CreatingBeam, ContinuousBeam, ShrinkingBeam }
public enum Language { EN, DE, ES, FR, IT, JP, KO, PL, PTBR, RU, TR, ZHCN }
public enum LevelType { grass, snow, space }
public enum Shape { Circle, Box, Rounded }
// The mod imports this namespace but uses none of its types; one type makes it exist.
namespace Multiplayer { public partial class MultiplayerPlaceholder { } }

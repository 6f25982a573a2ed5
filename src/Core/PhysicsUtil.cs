/*
 * Reads and edits the PhysicsBody that DetPhysics stores for a collider, finding it in the circle,
 * box or rounded-rectangle store by the physics parent's instanceId. Every accessor first checks
 * IsAlive and skips composite colliders. As a result, dead, unregistered or composite colliders
 * are ignored on write, and on read give a default body or Fix.One. Edits go by ref into the
 * store's array, so they change the simulation's own body rather than a copy.
 */
using BoplFixedMath;
using UnityEngine;

namespace MiraVia.Core
{
    /// <summary>
    /// DetPhysics içindeki fizik gövdelerini okuma ve düzenleme yardımcıları.
    /// </summary>
    internal static class PhysicsUtil
    {
        /// <summary>
        /// Bir fizik gövdesini yerinde (ref ile) düzenleyen işlev.
        /// </summary>
        public delegate void BodyEditor(ref PhysicsBody body);

        public static readonly Fix PinnedInverseMass = Fix.FromRaw(65536L);
        public static readonly Fix PinnedInverseMassLimit = Fix.FromRaw(131072L);

        /// <summary>
        /// Collider'ın şekline göre DetPhysics'teki gövdesini bulur ve düzenleyiciye ref olarak verir.
        /// </summary>
        public static void EditBody(IPhysicsCollider col, BodyEditor edit)
        {
            // The lookup runs only after IsAlive has confirmed the store holds this parent; a
            // shape other than the three handled is left untouched.
            if (!IsAlive(col) || col.IsComposite()) return;
            var physics = DetPhysics.Get();
            int instanceId = col.GetPhysicsParent().instanceId;

            switch (col.shape)
            {
                case Shape.Circle:
                    // Passing the array element by ref lets the editor's changes land in
                    // DetPhysics storage, where a local copy would be discarded.
                    edit(ref physics.circles.physicsBodies[physics.circles.ColliderIndex(instanceId)]);
                    break;
                case Shape.Box:
                    edit(ref physics.boxes.physicsBodies[physics.boxes.ColliderIndex(instanceId)]);
                    break;
                case Shape.Rounded:
                    edit(ref physics.roundedRects.physicsBodies[physics.roundedRects.ColliderIndex(instanceId)]);
                    break;
            }
        }

        /// <summary>Gövdeyi okur; collider geçerli değilse varsayılan değeri döner.</summary>
        public static PhysicsBody ReadBody(IPhysicsCollider col)
        {
            // Dead or composite colliders yield a default PhysicsBody with zeroed fields instead
            // of reaching GetBody.
            if (!IsAlive(col) || col.IsComposite()) return default(PhysicsBody);
            return col.GetBody();
        }

        /// <summary>
        /// Gövdenin hızını, açısal hızını, kuvvetini ve yerçekimi ölçeğini sıfırlar.
        /// </summary>
        public static void Pin(IPhysicsCollider col) => EditBody(col, (ref PhysicsBody body) =>
        {
            // Pin zeroes motion, force and gravity in one edit; it does not change the body's
            // position.
            body.velocity = Vec2.zero;
            body.angularVelocity = Fix.Zero;
            body.force = Vec2.zero;
            body.gravityScale = Fix.Zero;
        });

        public static Fix GetGravityScale(IPhysicsCollider col) =>
            IsAlive(col) && !col.IsComposite() ? col.GetBody().gravityScale : Fix.One;

        public static void SetGravityScale(IPhysicsCollider col, Fix value) =>
            EditBody(col, (ref PhysicsBody body) => body.gravityScale = value);

        /// <summary>
        /// Collider yok edilmemiş, başlatılmış ve DetPhysics'e kayıtlıysa true döner.
        /// </summary>
        public static bool IsAlive(IPhysicsCollider col)
        {
            // The cast to Object uses Unity's overloaded equality, which also reports destroyed
            // native objects as null; initialization and registration are checked only after these
            // cheaper tests.
            if (col == null || col.IsDestroyed || col as Object == null || !col.initHasBeenCalled) return false;
            return IsRegistered(col);
        }

        private static bool IsRegistered(IPhysicsCollider col)
        {
            var physics = DetPhysics.Get();
            // With no DetPhysics instance, no collider counts as registered.
            if (physics == null) return false;
            int instanceId = col.GetPhysicsParent().instanceId;
            switch (col.shape)
            {
                case Shape.Circle: return physics.circles.ContainsParent(instanceId);
                case Shape.Box: return physics.boxes.ContainsParent(instanceId);
                case Shape.Rounded: return physics.roundedRects.ContainsParent(instanceId);
                default: return false;
            }
        }

        public static void ClearForce(IPhysicsCollider col)
        {
            // Same guard and lookup as EditBody, but writes force directly without a delegate.
            if (!IsAlive(col) || col.IsComposite()) return;
            var physics = DetPhysics.Get();
            int instanceId = col.GetPhysicsParent().instanceId;

            switch (col.shape)
            {
                case Shape.Circle:
                    physics.circles.physicsBodies[physics.circles.ColliderIndex(instanceId)].force = Vec2.zero;
                    return;
                case Shape.Box:
                    physics.boxes.physicsBodies[physics.boxes.ColliderIndex(instanceId)].force = Vec2.zero;
                    return;
                case Shape.Rounded:
                    physics.roundedRects.physicsBodies[physics.roundedRects.ColliderIndex(instanceId)].force = Vec2.zero;
                    return;
            }
        }
    }
}

/*
 * Adds a minimum travel distance and a projectile speed, 40 by default, to explosion parameters;
 * AtPosition returns a shallow copy moved to a point and leaves the original unchanged.
 */
using UnityEngine;

namespace NewFirearms
{
    public class FirearmExplosionParams : ExplosionParams
    {
        public float minimumTravelDistance;
        public float projectileVelocity = 40;

        internal ExplosionParams AtPosition(Vector2 point)
        {
            var shifted = (FirearmExplosionParams)MemberwiseClone();
            shifted.position = point;
            return shifted;
        }
    }
}

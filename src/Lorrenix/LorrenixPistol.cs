/*
 * A held pistol alternates between a three-step hold-to-reload cycle and an instant shot, with the
 * server changing the synced stage and loaded state. CanInteractWith gates both phases and is
 * checked again in OnInteractionCompleted on the server before anything changes. A completed shot
 * clears the state, starts a short cooldown, spawns a networked bullet and tells observers to play
 * the burst and sound.
 */
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Lorrenix
{
    [PreserveAttribute]
    public sealed class LorrenixPistol : Interaction.HeldItemInteraction
    {
        public AudioClip[] shotClips;
        public GameObject projectilePrefab;
        public Transform muzzle;
        public float damage = 40f;
        public float range = 80f;

        /// <summary>
        /// reloadStage counts completed reload steps from 0 to 3; loaded turns true at 3, and
        /// firing resets both.
        /// </summary>
        public SyncVar<int> reloadStage = new SyncVar<int>(0);
        public SyncVar<bool> loaded = new SyncVar<bool>(false);
        /// <summary>
        /// Only the server path after a shot assigns this, so only that instance delays the next
        /// interaction.
        /// </summary>
        double readyAt;

        public override Interaction.InteractionChannel Channel => Interaction.InteractionChannel.Main;
        /// <summary>
        /// When loaded, a press fires at once; otherwise each reload step is a hold.
        /// </summary>
        public override Interaction.InteractionMode Mode => loaded.value ? Interaction.InteractionMode.Instant : Interaction.InteractionMode.Hold;
        public override float Duration => 1.2f;
        public override int RequiredHands => 1;
        public override string Prompt => loaded.value ? "Fire pistol" : (reloadStage.value == 0 ? "Reload 1/3 · charge cartridge" : reloadStage.value == 1 ? "Reload 2/3 · seat shot" : "Reload 3/3 · ram and cock");

        protected override bool CanInteractWith(Interaction.InteractionController player, out string reason)
        {
            if (!base.CanInteractWith(player, out reason)) return false;
            if (LorrenixWater.Seconds < readyAt)
            {
                reason = "Pistol settling.";
                return false;
            }
            // The shot is refused while still loaded, so the round is kept rather than spent when
            // there is no prefab or 64 bullets are already active.
            if (loaded.value &&
                (!projectilePrefab || LorrenixPistolBullet.Active >= 64))
            {
                reason = "Shot unavailable; ammunition retained.";
                return false;
            }
            // Only the first reload step needs a stowed cartridge; steps two and three need none.
            if (!loaded.value && reloadStage.value == 0 &&
                !LorrenixSupplies.Find(player, LorrenixItemKind.Cartridge))
            {
                reason = "Stow cartridges to reload.";
                return false;
            }
            return true;
        }

        protected override void OnInteractionCompleted(Interaction.InteractionController player)
        {
            // Repeating the check on the server catches state that changed after the client began
            // the interaction.
            if (!isServer || !CanInteractWith(player, out string _)) return;
            if (!loaded.value)
            {
                // The cartridge is taken only at stage 0; the third completion moves the stage
                // from 2 to 3 and sets loaded.
                if (reloadStage.value == 0 &&
                    !LorrenixSupplies.Consume(player, LorrenixItemKind.Cartridge)) return;
                reloadStage.value++;
                if (reloadStage.value == 3) loaded.value = true;
                return;
            }
            loaded.value = false;
            reloadStage.value = 0;
            // A 0.4 second settle, so a shot at 10.0 blocks interaction until 10.4.
            readyAt = LorrenixWater.Seconds + 0.4;

            Vector3 origin = muzzle ? muzzle.position : player.ActionOrigin;
            Vector3 direction = player.ActionDirection.normalized;
            LorrenixOstrich.FrightenNearby(origin, 25f, .35f);
            GameObject bullet = Instantiate(projectilePrefab, origin, Quaternion.LookRotation(direction));
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(bullet, gameObject.scene);
            LorrenixPistolBullet projectile = bullet.GetComponent<LorrenixPistolBullet>();
            projectile.shooter = player.GetComponent<Player.NetworkPlayer>();
            projectile.damage = damage;
            LorrenixShip ship = LorrenixShip.SurfaceAt(player.transform.position);
            // Adding the ship's velocity at the muzzle makes the bullet inherit the motion of the
            // ship under the shooter.
            projectile.launchVelocity = direction * LorrenixPistolBullet.Speed + (ship ? ship.PointVelocity(origin) : Vector3.zero);
            networkManager.Spawn(bullet);
            ShotObserversRpc(origin, direction);
        }

        /// <summary>
        /// runLocally makes the firing server play the effects as well.
        /// </summary>
        [ObserversRpc(runLocally: true)]
        void ShotObserversRpc(Vector3 origin, Vector3 direction)
        {
            LorrenixProjectileEffects.Burst(origin, direction, .4f, new Color(.85f, .8f, .65f, .6f));
            if (shotClips != null && shotClips.Length > 0 &&
                Mosaic.Audios.Runtime.AudioSystem.Service != null)
                Mosaic.Audios.Runtime.AudioSystem.Service.Play(new Mosaic.Audios.Runtime.Core.Requests.Abstractions.AudioRequest
                {
                    Key = "Lorrenix/Pistol", ChannelKey = "SFX",
                    Clip = shotClips[Random.Range(0, shotClips.Length)],
                    SourceData = new Mosaic.Audios.Runtime.Core.Requests.Abstractions.AudioSourceData
                    {
                        Position = origin, SpatialBlend = 1f, BaseVolume = .4f,
                        MinDistance = 3f, MaxDistance = 100f
                    }
                });
        }
    }
}

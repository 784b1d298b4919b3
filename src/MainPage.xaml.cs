/*
 * Runs a lane-based 3D flying game inside a Silverlight user control. When the scene file finishes
 * loading, template objects are pulled out of the scene, a fixed stretch of gates, lane marks,
 * asteroids and stars is built ahead of the ship, and a per-frame custom motion is started. Each
 * frame checks collisions, recycles objects that fall behind the camera, moves bullets, advances
 * the ship and camera, and aims the arrow at the next gate. Returning running as false stops that
 * motion until Space restarts it. Lanes, energy, speed, lives, score, shipOldPos, closestGate and
 * the bullet list are shared by the key handler and the frame steps.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SilverMotion.EnvironmentTypes;
using SilverMotion.Motions;
using SilverMotion.Motions.Physics;
using System.Collections.Generic;

namespace SMSpaceGame
{
    public partial class MainPage : UserControl
    {
        /// <summary>
        /// Lane centres sit at (lane + 0.5) * laneSize, so the four horizontal lanes are centred at
        /// X 70, 210, 350 and 490, and the single vertical lane keeps Y at 70.
        /// </summary>
        private const int horizontalLanes = 4;
        private const int verticalLanes = 1;
        /// <summary>
        /// Number of gate sections built at load. Anything recycled jumps gatesAhead *
        /// gatesDistance = 80000 units forward, so the same objects loop over this span.
        /// </summary>
        private const int gatesAhead = 10;
        private const int asteroidsBetween = 6;
        private const int particlesBetween = 20;
        private const int pointsPerGate = 50;
        private const int pointsPerAsteroid = 100;
        private const int initialLifes = 3;
        private const float laneSize = 140.0f;
        /// <summary>
        /// Z spacing between gates. It also scales the energy drain and sets the distance range of
        /// the arrow colour.
        /// </summary>
        private const float gatesDistance = 8000.0f;

        private const float shipInitialSpeed = 500.0f;
        private const float shipSpeedIncrement = 25.0f;
        private const float gateSpeedDecrement = 50.0f;
        private const float bulletSpeed = 1500.0f;
        /// <summary>
        /// Remaining travel distance rather than a time: ProcessBullets subtracts the distance
        /// moved each frame from it.
        /// </summary>
        private const float bulletLife = 4000.0f;

        /// <summary>
        /// Passing a gate refills energy to 100 and each shot costs 20. Flying drains 40 per
        /// gatesDistance travelled, so one full gate gap leaves 60 if no shots are fired.
        /// </summary>
        private const float energyPerGate = 100.0f;
        private const float energyPerShot = 20.0f;
        private const float energyPerGatesDistance = 40.0f;

        /// <summary>
        /// When false, the camera keeps a fixed X and follows the ship only in Y and Z.
        /// </summary>
        private bool followingCamera = false;

        /// <summary>
        /// Templates found in the loaded scene. All but ship and arrow are removed from the scene
        /// and used only as sources for clones.
        /// </summary>
        private RenderBranch ship;
        private RenderBranch bullet;
        private RenderBranch arrow;
        private RenderBranch gate;
        private RenderBranch mark;
        private RenderBranch asteroid;
        private RenderBranch particle;
        /// <summary>
        /// Gate the ship is heading for; it is used for the gate-pass test and for aiming the
        /// arrow.
        /// </summary>
        private RenderBranch closestGate;

        private Vector3 asteroidRotationAxis = new Vector3(1.0f, 1.0f, 1.0f);
        
        /// <summary>
        /// Offsets of the camera position and target from the ship, captured once at load and added
        /// back to the ship position every frame.
        /// </summary>
        private Vector3 cameraVector;
        private Vector3 cameraTargetVector;
        /// <summary>
        /// X holds the ship's pitch and Z its roll, eased toward the current lane change each
        /// frame.
        /// </summary>
        private Vector3 shipRotation;
        /// <summary>
        /// Ship position at the end of the previous collision check. It is the start of the
        /// collision segment and the base from which MoveShipAndCamera advances Z.
        /// </summary>
        private Vector3 shipOldPos;

        private int horizontalLane;
        private int verticalLane;
        private int lifes = initialLifes;
        private int score;
        private float shipSpeed = shipInitialSpeed;
        private float shipEnergy = energyPerGate;

        /// <summary>
        /// Returned by the per-frame motion function; false stops the motion after a crash.
        /// </summary>
        private bool running = true;

        private Random random = new Random();

        /// <summary>
        /// A fired bullet. oldPos starts the next ray segment, and life is the distance it may
        /// still travel.
        /// </summary>
        public class Bullet
        {
            public RenderBranch branch;
            public Vector3 oldPos;
            public float life;
        }

        private List<Bullet> bullets = new List<Bullet>();

        public MainPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sets up the game once the scene has loaded. Templates are found, removed, reset and made
        /// unpickable before any clone is made, so every clone starts from an identity transform.
        /// </summary>
        private void environment_FileLoadCompleted(object sender, LoadCompletedEventArgs e)
        {
            environment.SetBackgroundImage(environment.LoadedResources.FindTexture("http://jalriria.net/SilverMotion/Demos/space.zip/SPACE.JPG", false));
            environment.Update();

            // Get the templates
            ship = environment.Hierarchy.Find("Ship");
            arrow = environment.Hierarchy.Find("Arrow");
            bullet = environment.Hierarchy.Find("Bullet");
            gate = environment.Hierarchy.Find("Gate");
            mark = environment.Hierarchy.Find("Mark");
            asteroid = environment.Hierarchy.Find("Asteroid");
            particle = environment.Hierarchy.Find("Particle");

            // Remove all but ship
            environment.Hierarchy.Remove(bullet);
            environment.Hierarchy.Remove(gate);
            environment.Hierarchy.Remove(mark);
            environment.Hierarchy.Remove(asteroid);
            environment.Hierarchy.Remove(particle);

            ship.ResetTransformations();
            arrow.ResetTransformations();
            bullet.ResetTransformations();
            gate.ResetTransformations();
            mark.ResetTransformations();
            asteroid.ResetTransformations();
            particle.ResetTransformations();

            // No picking
            ship.PickingGroup = PickingGroups.None;
            // The asteroid template keeps its picking group, so ray tests are not stopped by the
            // ship, gates, marks, stars or bullets.
            arrow.PickingGroup = PickingGroups.None;
            bullet.PickingGroup = PickingGroups.None;
            gate.PickingGroup = PickingGroups.None;
            mark.PickingGroup = PickingGroups.None;
            particle.PickingGroup = PickingGroups.None;

            // Get camera vector
            cameraVector = environment.Camera.Position;
            // Offsets are taken against the ship's position as loaded, before any frame moves it.
            cameraVector.Subtract(ship.TransformationReference.Position);
            cameraTargetVector = environment.Camera.Target;
            cameraTargetVector.Subtract(ship.TransformationReference.Position);

            // Integer halves: 4 / 2 starts the ship in lane 2 (X 350), and 1 / 2 gives vertical
            // lane 0.
            horizontalLane = horizontalLanes / 2;
            verticalLane = verticalLanes / 2;
            asteroidRotationAxis.Normalize();
            // The template is only a placeholder here; ProcessWorld replaces it with a cloned gate
            // ahead of the ship.
            closestGate = gate;

            GenerateWorld();

            // Focus lets the environment receive the KeyDown events that steer the ship.
            environment.Focus();
            textBlockLifes.Text = "Lifes: " + lifes.ToString();

            environment.StartMotion(new CustomMotion(CustomMotionFunction));
        }

        /// <summary>
        /// Steering works only while energy is above zero. Otherwise every key, Space included,
        /// plays the no-ammo sound. Left raises the lane index and Right lowers it, each clamped to
        /// the lane range.
        /// </summary>
        private void environment_KeyDown(object sender, KeyEventArgs e)
        {
            if (shipEnergy > 0.0f)
            {
                if (e.Key == Key.Up)    verticalLane = Math.Max(verticalLane - 1, 0);
                if (e.Key == Key.Down)  verticalLane = Math.Min(verticalLane + 1, verticalLanes - 1);
                if (e.Key == Key.Left)  horizontalLane = Math.Min(horizontalLane + 1, horizontalLanes - 1);
                if (e.Key == Key.Right) horizontalLane = Math.Max(horizontalLane - 1, 0);
            }
            else
            {
                soundNoAmmo.Stop();
                soundNoAmmo.Play();
            }

            // While running, Space fires. After a crash it resumes play, and after the last life
            // it first resets lives, energy, speed and score.
            if (e.Key == Key.Space)
            {
                if (running)
                {
                    AddBullet();
                }
                else
                {
                    imageAsteroidHit.Visibility = Visibility.Collapsed;
                    shipEnergy = energyPerGate;
                    if (lifes == 0)
                    {
                        imageGameOver.Visibility = Visibility.Collapsed;
                        lifes = initialLifes;
                        shipEnergy = energyPerGate;
                        shipSpeed = shipInitialSpeed;
                        score = 0;
                        // Ship and shipOldPos are moved back together, because MoveShipAndCamera
                        // rebuilds the ship's Z from shipOldPos.Z.
                        ship.TransformationReference.TranslateGlobal(0.0f, 0.0f, -gatesDistance);
                        shipOldPos.Z -= gatesDistance;

                        textBlockLifes.Text = "Lifes: " + lifes.ToString();
                        textBlockScore.Text = "Score: " + score.ToString();
                    }
                    running = true;
                    environment.StartMotion(new CustomMotion(CustomMotionFunction));
                }
            }
        }

        /// <summary>
        /// Called once per frame with the elapsed time. Collisions are tested first, against
        /// shipOldPos and the ship position before this frame's move.
        /// </summary>
        private bool CustomMotionFunction(float time)
        {
            CheckShipCollisions();
            ProcessWorld(time);
            ProcessBullets(time);
            MoveShipAndCamera(time);
            SetArrow();
            return running;
        }

        /// <summary>
        /// Casts a ray from last frame's ship position to the current one. Any hit costs a life and
        /// stops the game. A ship that crossed the closest gate's Z plane between frames is checked
        /// at the crossing point.
        /// </summary>
        private void CheckShipCollisions()
        {
            PickInfo collisionPicking = null;

            // Check collision math: it will see if any pickable object is within the
            // projected segment between the old and the new ship position
            if (environment.RayIntersection(shipOldPos, ship.TransformationReference.LocalPosition, ref collisionPicking) != null)
            {
                soundExplode.Stop();
                soundExplode.Play();
                textBlockLifes.Text = "Lifes: " + (--lifes).ToString();
                imageAsteroidHit.Visibility = Visibility.Visible;
                if (lifes == 0)
                {
                    imageGameOver.Visibility = Visibility.Visible;
                }
                running = false;
            }

            // If the ship has been just passing the gate process accordingly
            if (shipOldPos.Z < closestGate.TransformationReference.LocalPosition.Z &&
                ship.TransformationReference.LocalPosition.Z > closestGate.TransformationReference.LocalPosition.Z)
            {
                // Interpolate to get the position on the gate plane
                Vector3 interpos = shipOldPos;
                // Worked case: old Z 7900, new Z 8100, gate Z 8000 gives a factor of 0.5, the
                // midpoint of the step.
                interpos.Lerp(ship.TransformationReference.LocalPosition,
                              (closestGate.TransformationReference.LocalPosition.Z - shipOldPos.Z) / (ship.TransformationReference.LocalPosition.Z - shipOldPos.Z));

                // Check the arrow and the gate intersection
                if (interpos.Distance(closestGate.TransformationReference.LocalPosition) < 60.0f)
                {
                    shipSpeed -= gateSpeedDecrement;
                    shipEnergy = energyPerGate;
                    textBlockScore.Text = "Score: " + (score += pointsPerGate).ToString();
                    soundGate.Stop();
                    soundGate.Play();
                }
            }

            // Recorded here and then advanced by MoveShipAndCamera later in the same frame.
            shipOldPos = ship.TransformationReference.LocalPosition;
        }

        /// <summary>
        /// Walks every object in the scene. Anything behind the camera jumps 80000 units forward,
        /// and asteroids and gates are matched by their template's Name.
        /// </summary>
        private void ProcessWorld(float time)
        {
            for (int c = 0; c < environment.Hierarchy.Count; ++c)
            {
                RenderBranch branch = environment.Hierarchy[c];

                if (branch.TransformationReference.LocalPosition.Z < environment.Camera.Position.Z)
                {
                    // If it's behind the ship make it rotate far ahead
                    branch.TransformationReference.TranslateGlobal(0.0f, 0.0f, gatesAhead * gatesDistance);
                }
                else
                {
                    // Rotate the asteroids
                    if (branch.Name == asteroid.Name)
                        branch.TransformationReference.RotateLocalAxis(time * 2 * (float)Math.Sin(branch.TransformationReference.LocalPosition.Z),
                                                                       asteroidRotationAxis);

                    // Find the gates closest to the ship
                    if (branch.Name == gate.Name &&
                        (branch.TransformationReference.LocalPosition.Z < closestGate.TransformationReference.LocalPosition.Z &&
                         branch.TransformationReference.LocalPosition.Z > ship.TransformationReference.LocalPosition.Z ||
                         closestGate.TransformationReference.LocalPosition.Z < ship.TransformationReference.LocalPosition.Z))
                        closestGate = branch;
                }
            }
        }

        /// <summary>
        /// Fires only with at least 20 energy. The clone starts at the ship's position with its
        /// pitch and roll, so local Z moves follow the ship's heading.
        /// </summary>
        private void AddBullet()
        {
            if (shipEnergy < energyPerShot)
            {
                soundNoAmmo.Stop();
                soundNoAmmo.Play();
                return;
            }

            soundShoot.Stop();
            soundShoot.Play();
            shipEnergy -= energyPerShot;

            // Create the bullet
            Bullet bullet = new Bullet();
            bullet.branch = this.bullet.Clone();
            bullet.life = bulletLife;
            bullet.oldPos = ship.TransformationReference.Position;

            // Move it to the location and orientation of the ship
            bullet.branch.TransformationReference.Reset();
            bullet.branch.TransformationReference.TranslateLocal(ship.TransformationReference.Position);
            bullet.branch.TransformationReference.RotateLocalX(shipRotation.X);
            bullet.branch.TransformationReference.RotateLocalZ(shipRotation.Z);

            environment.Hierarchy.Add(bullet.branch);
            bullets.Add(bullet);
        }

        /// <summary>
        /// Each frame a bullet moves (shipSpeed + bulletSpeed) * time and loses that much life. At
        /// ship speed 500 that is 2000 per time unit, so a 4000 life lasts two time units.
        /// </summary>
        private void ProcessBullets(float time)
        {
            float speed = (shipSpeed + bulletSpeed) * time;

            for (int c = 0; c < bullets.Count; ++c)
            {
                bullets[c].life -= speed;
                if (bullets[c].life <= 0.0f)
                {
                    environment.Hierarchy.Remove(bullets[c].branch);
                    bullets.RemoveAt(c);
                    // Decrementing c after RemoveAt makes the loop revisit the index that now
                    // holds the next bullet.
                    --c;
                    continue;
                }

                bullets[c].branch.TransformationReference.TranslateLocal(0.0f, 0.0f, speed);

                // Check intersections in the new position with the old one
                PickInfo collisionPicking = null;
                
                // Ray from the bullet's previous position to its new one, so fast bullets cannot
                // skip past an asteroid between frames.
                if (environment.RayIntersection(bullets[c].oldPos, bullets[c].branch.TransformationReference.Position, ref collisionPicking) != null)
                {
                    // The picked piece's ArchiParent is compared by Name to recognise an asteroid.
                    // A hit asteroid is recycled forward rather than deleted, and any hit removes
                    // the bullet.
                    RenderBranch branch = collisionPicking.PickedBranch.ArchiParent;
                    if (branch.Name == asteroid.Name)
                    {
                        soundExplode.Stop();
                        soundExplode.Play();
                        // Move an asteroid ahead
                        branch.TransformationReference.TranslateGlobal(0.0f, 0.0f, gatesAhead * gatesDistance);
                        textBlockScore.Text = "Score: " + (score += pointsPerAsteroid).ToString();
                    }
                    environment.Hierarchy.Remove(bullets[c].branch);
                    bullets.RemoveAt(c);
                    --c;
                    continue;
                }

                bullets[c].oldPos = bullets[c].branch.TransformationReference.Position;
            }
        }

        /// <summary>
        /// Steps the ship toward its lane centre and advances it along Z. Lane 2 with vertical lane
        /// 0 targets (350, 70).
        /// </summary>
        private void MoveShipAndCamera(float time)
        {
            Vector3 targetPosition = new Vector3((horizontalLane + 0.5f) * laneSize, (verticalLane + 0.5f) * laneSize, 0.0f);

            // Mimimum movement and the maximum rotation reached smoothly
            Vector3 finalPosition = new Vector3(ship.TransformationReference.LocalPosition.X, ship.TransformationReference.LocalPosition.Y, 0.0f);
            Vector3 finalTargetPosition = targetPosition;
            finalTargetPosition.Subtract(finalPosition);
            // Caps the sideways step at 0.3 * shipSpeed * time per frame. At speed 500 and time
            // 0.02 that is 3 units, so a 140-unit lane change takes many frames.
            finalTargetPosition.Length = Math.Min(time * shipSpeed * 0.3f, finalTargetPosition.Length);
            finalPosition.Add(finalTargetPosition);
            // The remaining offset, clamped to one lane, scales a pitch of up to π/24 and a roll
            // of up to π/4, and time * 10 sets how fast the rotation eases toward them.
            shipRotation.Lerp(new Vector3((float)(Math.Max(Math.Min((targetPosition.Y - finalPosition.Y) / laneSize, 1.0), -1.0) * Math.PI / 24),
                                                        0.0f, (float)(Math.Max(Math.Min((targetPosition.X - finalPosition.X) / laneSize, 1.0), -1.0) * Math.PI / 4)), time * 10);

            // Update the ship position
            ship.TransformationReference.Reset();
            ship.TransformationReference.TranslateLocal(finalPosition.X, finalPosition.Y, shipOldPos.Z + time * shipSpeed);
            ship.TransformationReference.RotateLocalX(shipRotation.X);
            ship.TransformationReference.RotateLocalZ(shipRotation.Z);

            // Move the camera
            Vector3 cameraFinalVector;
            if (followingCamera)
            {
                cameraFinalVector = cameraVector;
                cameraFinalVector.Add(ship.TransformationReference.LocalPosition);
            }
            else
            {
                // Fixed X position, following the ship only with Y and Z
                cameraFinalVector = new Vector3(280.0f,
                                                ship.TransformationReference.LocalPosition.Y + cameraVector.Y,
                                                ship.TransformationReference.LocalPosition.Z + cameraVector.Z);
            }
            environment.Camera.Position = cameraFinalVector;

            Vector3 cameraFinalTargetVector = cameraTargetVector;
            cameraFinalTargetVector.Add(ship.TransformationReference.LocalPosition);
            environment.Camera.Target = cameraFinalTargetVector;

            // Speed grows by 25 per time unit. Energy drains with the distance flown and can drop
            // below zero, which blocks steering in the key handler.
            shipSpeed += shipSpeedIncrement * time;
            shipEnergy -= energyPerGatesDistance * shipSpeed * time / gatesDistance;

            textBlockSpeed.Text = "Speed: " + shipSpeed.ToString("0.0");
            progressBarEnergy.Value = shipEnergy;
        }

        /// <summary>
        /// Floats the arrow 20 units above the ship (the offset reuses energyPerShot's value) and
        /// turns it toward closestGate using the spherical form of the ship-minus-gate vector.
        /// </summary>
        private void SetArrow()
        {
            Vector3 translation = ship.TransformationReference.LocalPosition;
            translation.Add(new Vector3(0.0f, energyPerShot, 0.0f));

            Vector3 vector = ship.TransformationReference.LocalPosition;
            vector.Subtract(closestGate.TransformationReference.LocalPosition);
            vector = vector.GetSphericalCoords();

            arrow.TransformationReference.Reset();
            arrow.TransformationReference.TranslateLocal(translation);
            arrow.TransformationReference.RotateLocalY(vector.X + (float)Math.PI / 2);
            arrow.TransformationReference.RotateLocalX(-vector.Y);
            // The Z component is used as the distance. For example, 2000 gives b = 63 and colour
            // (192, 128, 63); gates 8000 or more away turn the arrow fully blue, and near gates
            // turn it red.
            byte b = (byte)(255 * Math.Min(vector.Z, gatesDistance) / gatesDistance);
            arrow.MaterialReference.AmbientColor = Color.FromArgb(255, (byte)(255 - b), 128, b);
        }

        /// <summary>
        /// Builds ten sections, at Z 8000, 16000, up to 80000, each holding one gate on a random
        /// lane, a grid of lane marks, asteroids and stars.
        /// </summary>
        private void GenerateWorld()
        {
            for (int cz = 1; cz <= gatesAhead; ++cz)
            {
                float z = cz * gatesDistance;

                // Central gate
                RenderBranch gate = this.gate.Clone();
                gate.TransformationReference.LocalPosition = new Vector3(laneSize * (random.Next(horizontalLanes) + 0.5f), 
                                                                         laneSize * (random.Next(verticalLanes) + 0.5f), z);
                environment.Hierarchy.Add(gate);
                // It will rotate back
                environment.StartMotion(new KeyframeMotion(gate, 0, 200, 30.0f, true));

                // Grid
                for (int cx = 0; cx <= horizontalLanes; ++cx)
                    for (int cy = 0; cy <= verticalLanes; ++cy)
                    {
                        RenderBranch mark = this.mark.Clone();
                        mark.TransformationReference.LocalPosition = new Vector3(laneSize * cx, laneSize * cy, z);
                        environment.Hierarchy.Add(mark);
                    }

                // Asteroids
                for (int i = 0; i < asteroidsBetween; ++i)
                {
                    RenderBranch asteroid = this.asteroid.Clone();
                    asteroid.TransformationReference.LocalPosition = new Vector3(laneSize * (random.Next(horizontalLanes) + 0.5f),
                                                                                 laneSize * (random.Next(verticalLanes) + 0.5f),
                                                                                 z + gatesDistance * (i + 2.0f) / (asteroidsBetween + 3));
                    asteroid.TransformationReference.ScaleLocal(1.0f + 2.0f * (float)random.NextDouble());
                    environment.Hierarchy.Add(asteroid);
                }

                // Stars (a.k.a. particles)
                for (int i = 0; i < particlesBetween; ++i)
                {
                    RenderBranch particle = this.particle.Clone();
                    particle.TransformationReference.LocalPosition = new Vector3(560 * (float)random.NextDouble(),
                                                                                 laneSize * (float)random.NextDouble(),
                                                                                 z + gatesDistance * (i + 1.0f) / (particlesBetween + 1));
                    environment.Hierarchy.Add(particle);
                }
            }
        }

        /// <summary>
        /// Loops the ambient sound by rewinding it to the start and playing it again.
        /// </summary>
        private void soundAmbient_MediaEnded(object sender, RoutedEventArgs e)
        {
            (sender as MediaElement).Position = new TimeSpan(0);
            (sender as MediaElement).Play();
        }
    }
}

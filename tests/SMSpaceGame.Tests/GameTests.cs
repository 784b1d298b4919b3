/*
 * Runs the game end to end through the stub plug-in. Each test starts a fresh App, drives frames
 * and key presses through Plugin, and checks the game only through named HUD elements, sounds and
 * scene branches. Start must come first in every test, because it sets page and environment, which
 * every helper reads. Gates and asteroids are parked at X = -1000, so only the ones a test puts
 * back with Place can meet the ship.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SilverMotion.EnvironmentTypes;
using Silverlight;
using SMSpaceGame;
using Xunit;

namespace SMSpaceGame.Tests
{
    /// <summary>
    /// Runs the game as the launcher does, one frame each 1/30 s, and reads and sets it up only from outside.
    /// </summary>
    public class GameTests
    {
        /// <summary>
        /// Frames run so far in this test, used as the clock. Plugin.Start forgets the last frame
        /// time, so Start's own frame has zero elapsed time and every later frame adds 1/30 s.
        /// </summary>
        private int frames;
        private FrameworkElement page;
        private SilverMotion.EnvironmentTypes.Environment environment;

        // Starts the game, loads the scene in the first frame, and moves every gate and asteroid out of the
        // lanes, so that a test places the ones it needs.
        private void Start()
        {
            Plugin.Start(new App());
            Step(1);
            page = (FrameworkElement)Application.Current.RootVisual;
            environment = Find<SilverMotion.EnvironmentTypes.Environment>("environment");
            // Only X changes, so each branch keeps its place along Z.
            foreach (RenderBranch branch in Branches("Gate").Concat(Branches("Asteroid")))
                branch.TransformationReference.LocalPosition = new Vector3(-1000.0f, 0.0f, branch.TransformationReference.LocalPosition.Z);
        }

        private void Step(int count)
        {
            while (count-- > 0) Plugin.Frame(TimeSpan.FromSeconds(++frames / 30.0));
        }

        private T Find<T>(string name) => (T)page.FindName(name);
        private RenderBranch[] Branches(string name) => environment.Hierarchy.Where(b => b.Name == name).ToArray();
        private Vector3 Ship => environment.Hierarchy.Find("Ship").TransformationReference.LocalPosition;
        private string Text(string name) => Find<TextBlock>(name).Text;
        /// <summary>
        /// Reads the number that follows the "Speed: " label of the HUD text.
        /// </summary>
        private float Speed => float.Parse(Text("textBlockSpeed").Substring("Speed: ".Length));
        private double Energy => Find<ProgressBar>("progressBarEnergy").Value;
        private bool Playing(string name) => Find<MediaElement>(name).CurrentState == MediaElementState.Playing;

        // Places a branch at the ship's height and side, ahead of it, or to its side with a non-zero dx.
        private RenderBranch Place(string name, float dx, float dz)
        {
            // Uses the first branch of that name. Resetting clears any rotation and scale, so
            // picking uses the loaded radius times a scale of 1.
            RenderBranch branch = Branches(name)[0];
            branch.ResetTransformations();
            branch.TransformationReference.LocalPosition = new Vector3(Ship.X + dx, Ship.Y, Ship.Z + dz);
            return branch;
        }

        [Fact]
        public void StartLoadsTheSceneAndPlaysTheAmbientSound()
        {
            Start();
            Assert.Equal("Lifes: 3", Text("textBlockLifes"));
            // Expected counts of each kind of branch in the loaded scene, in the same order as the
            // names.
            Assert.Equal(new[] { 10, 100, 60, 200 }, new[] { "Gate", "Mark", "Asteroid", "Particle" }.Select(n => Branches(n).Length));
            Assert.True(Playing("soundAmbient"));
        }

        [Fact]
        public void FlyingMovesAheadFasterDrainsEnergyAndRecyclesWhatFallsBehind()
        {
            Start();
            Step(1);
            Vector3 ship = Ship;
            float speed = Speed;
            double energy = Energy;
            RenderBranch mark = Branches("Mark")[0];
            // A mark 10 units behind the camera should count as fallen behind. The test expects it
            // moved exactly 80000 ahead, with its offset kept.
            float behind = environment.Camera.Position.Z - 10.0f;
            mark.TransformationReference.LocalPosition = new Vector3(0.0f, 0.0f, behind);
            Step(30);
            // 30 frames make one second of flight.
            Assert.True(Ship.Z > ship.Z + 500.0f);
            Assert.True(Speed > speed);
            Assert.True(Energy < energy);
            Assert.Equal(behind + 80000.0f, mark.TransformationReference.LocalPosition.Z);
        }

        [Fact]
        public void SteeringChangesLaneOnlyWithEnergy()
        {
            Start();
            Plugin.Press(Key.Left);
            // One Left press, then four seconds. The ship is expected at X = 3.5 × 140 = 490,
            // within 0.5.
            Step(120);
            Assert.Equal(3.5f * 140.0f, Ship.X, 0.5f);

            // Four shots, then frames until the energy is empty. From then on a steering key is
            // expected only to play the no-ammo sound, and it does so at the press, before any
            // frame.
            for (int shot = 0; shot < 4; ++shot) Plugin.Press(Key.Space);
            while (Energy > 0.0) Step(1);
            Assert.False(Playing("soundNoAmmo"));
            Plugin.Press(Key.Right);
            Assert.True(Playing("soundNoAmmo"));
            Step(60);
            Assert.Equal(3.5f * 140.0f, Ship.X, 0.5f);
        }

        [Fact]
        public void PassingTheGateScoresRefillsAndSlows()
        {
            Start();
            Step(120);
            RenderBranch arrow = environment.Hierarchy.Find("Arrow");
            Assert.True(arrow.MaterialReference.AmbientColor.R < 128);
            // A gate 200 ahead in the ship's lane should turn the arrow bright red within one
            // frame.
            Place("Gate", 0.0f, 200.0f);
            Step(1);
            Assert.True(arrow.MaterialReference.AmbientColor.R > 240);
            float speed = Speed;
            Step(15);
            Assert.Equal("Score: 50", Text("textBlockScore"));
            Assert.True(Energy > 99.0);
            // Over 15 frames the test expects a 50 drop from the gate and a rise of 25 × 15 / 30 =
            // 12.5, so the speed should be the old value minus 37.5, within 0.2.
            Assert.Equal(speed - 50.0f + 25.0f * 15 / 30, Speed, 0.2f);

            // A gate one lane over (140 to the left) should give no score and no slowdown.
            Place("Gate", -140.0f, 200.0f);
            speed = Speed;
            Step(15);
            Assert.Equal("Score: 50", Text("textBlockScore"));
            Assert.True(Speed > speed);
        }

        [Fact]
        public void ShootingCostsEnergyAndBulletsExpire()
        {
            Start();
            double energy = Energy;
            Plugin.Press(Key.Space);
            Step(1);
            // One shot costs 20. The frame's drain adds at most 0.2.
            Assert.InRange(energy - Energy, 20.0, 20.2);
            Assert.True(Playing("soundShoot"));
            Assert.Single(Branches("Bullet"));

            // Four bullets exhaust the energy. The fifth press should add no bullet and play only
            // the no-ammo sound.
            for (int shot = 0; shot < 3; ++shot) Plugin.Press(Key.Space);
            Assert.False(Playing("soundNoAmmo"));
            Plugin.Press(Key.Space);
            Assert.Equal(4, Branches("Bullet").Length);
            Assert.True(Playing("soundNoAmmo"));

            // About 2.07 s later, every bullet is expected to be gone.
            Step(62);
            Assert.Empty(Branches("Bullet"));
        }

        [Fact]
        public void ShootingAnAsteroidAheadScoresAndMovesItAhead()
        {
            Start();
            Step(120);
            // Placed 1500 ahead in the ship's lane, so a bullet fired now should reach it within
            // one second.
            RenderBranch asteroid = Place("Asteroid", 0.0f, 1500.0f);
            float z = asteroid.TransformationReference.LocalPosition.Z;
            Plugin.Press(Key.Space);
            Step(30);
            Assert.Equal("Score: 100", Text("textBlockScore"));
            Assert.Equal(z + 80000.0f, asteroid.TransformationReference.LocalPosition.Z);
        }

        [Fact]
        public void ANewBulletMissesAnAsteroidBetweenTheOriginAndTheShip()
        {
            Start();
            Step(120);
            // Behind the ship but ahead of the camera, so that it stays where it is.
            Vector3 between = Ship;
            // Setting Length scales every component by the same factor. This moves the point along
            // the line from the origin toward the ship until its Z is Ship.Z - 300. For example, a
            // ship at (0, 0, 3000) gives (0, 0, 2700).
            between.Length *= (Ship.Z - 300.0f) / Ship.Z;
            RenderBranch asteroid = Place("Asteroid", 0.0f, 0.0f);
            asteroid.TransformationReference.LocalPosition = between;
            Plugin.Press(Key.Space);
            Step(5);
            Assert.Equal("Score: 0", Text("textBlockScore"));
            // An unmoved asteroid shows the bullet did not pick it.
            Assert.Equal(between.Z, asteroid.TransformationReference.LocalPosition.Z);
        }

        [Fact]
        public void CrashesCostLivesUntilGameOverAndSpaceRestarts()
        {
            Start();
            Step(120);
            for (int crash = 1; crash <= 3; ++crash)
            {
                // 100 ahead in the ship's lane, so the ship should reach it within ten frames.
                Place("Asteroid", 0.0f, 100.0f);
                Step(10);
                Assert.Equal("Lifes: " + (3 - crash), Text("textBlockLifes"));
                Assert.Equal(Visibility.Visible, Find<Image>("imageAsteroidHit").Visibility);
                Assert.Equal(crash == 3, Find<Image>("imageGameOver").Visibility == Visibility.Visible);
                float z = Ship.Z;
                // While crashed, the ship is expected to stand still.
                Step(5);
                Assert.Equal(z, Ship.Z);
                if (crash == 3) break;
                // Space should hide the hit image at once, inside Press, before any frame runs.
                Plugin.Press(Key.Space);
                Assert.Equal(Visibility.Collapsed, Find<Image>("imageAsteroidHit").Visibility);
                Step(5);
                Assert.True(Ship.Z > z);
            }

            // After the third crash, Space should restart with full lives, no score and the
            // starting speed of about 500.
            Plugin.Press(Key.Space);
            Step(1);
            Assert.Equal(Visibility.Collapsed, Find<Image>("imageGameOver").Visibility);
            Assert.Equal("Lifes: 3", Text("textBlockLifes"));
            Assert.Equal("Score: 0", Text("textBlockScore"));
            Assert.InRange(Speed, 500.0f, 501.0f);
        }

        [Fact]
        public void AmbientSoundLoopsFromTheStart()
        {
            Start();
            // Start's frame advances no time, and the 34 frames after it advance 34/30 ≈ 1.13 s. A
            // position under 0.5 s therefore means the sound went back to its start.
            Step(34);
            MediaElement ambient = Find<MediaElement>("soundAmbient");
            Assert.Equal(MediaElementState.Playing, ambient.CurrentState);
            Assert.True(ambient.Position < TimeSpan.FromSeconds(0.5));
        }

        [Fact]
        public void AnUnhandledErrorIsReportedAndThePluginGoesOn()
        {
            Start();
            var error = new StringWriter();
            Console.SetError(error);
            // The setter queues the load on the dispatcher, so the missing file only fails inside
            // the next frame.
            environment.Source = new Uri("missing.zip", UriKind.Relative);
            // Plugin rethrows any error left with Handled false, so reaching the asserts shows the
            // game's handler marked it handled. The test expects that handler to pass a throwing
            // script to HtmlWindow.Eval, which this stub writes to standard error.
            Step(2);
            Assert.Contains("throw new Error(\"Unhandled Error in Silverlight Application Could not find file", error.ToString());
            Assert.Contains("missing.zip", error.ToString());
            float z = Ship.Z;
            // A later frame should still move the ship, so the game goes on after the error.
            Step(1);
            Assert.True(Ship.Z > z);
        }
    }
}

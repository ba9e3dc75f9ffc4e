/*
 * Two tests that fire a ranged weapon by hand inside the host's running arena match and judge the
 * shot by the game's hit log. Stand spawns each unit into the match's scene and records it in
 * placed. Shoot starts the attack, moves the target after ten frames, runs sixty more and keeps
 * only the log lines that name the shooter as the source. Each test kills its units through Die in
 * a finally block, because the match and the game are shared by every test in the "host"
 * collection.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>Issue 11: precision aim, and shots passing their own towers.</summary>
    [Collection("host")]
    public sealed class ArenaAimTests
    {
        private readonly HostFixture host;
        /// <summary>
        /// xUnit builds a new instance for each test, so this list holds only the units of the test
        /// that is running, and Die never touches units from other tests.
        /// </summary>
        private readonly List<Unit> placed = new List<Unit>();
        public ArenaAimTests(HostFixture host) { this.host = host; }

        /// <summary>A unit standing in the match without orders, so that the test fires its weapon; it dies when the test ends.</summary>
        private Unit Stand(UnitBlueprint blueprint, float x, float z, Team team)
        {
            ArenaSession session = ArenaNavTests.Match(host);
            // A yaw of 90 degrees faces +x and -90 faces -x, so red units at x -12 and blue units
            // at x -4 face each other along the x axis.
            blueprint.Spawn(new Vector3(x, 12.1f, z), Quaternion.Euler(0f, team == Team.Red ? 90f : -90f, 0f), team, out Unit unit);
            // The unit joins the session object's scene rather than whichever scene is active when
            // it spawns.
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(unit.gameObject, session.gameObject.scene);
            placed.Add(unit);
            return unit;
        }

        private static UnitBlueprint Crossbow => DM.ContentDatabase.Instance().GetUnitBlueprint(new DatabaseID(-1, 7101));
        private static UnitBlueprint Giant => ArenaShippedUnits.Cards().First(c => c.Item2.Name == "R. Giant").Item2;

        /// <summary>Fires at where the target stands now, and returns the log lines of what the shot hit.</summary>
        private IEnumerable<string> Shoot(Unit shooter, Unit target, Vector3 step)
        {
            var log = host.LogFromNow();
            // The aim point is the target's position before the Shift below, so only an aim that
            // allows for the later move can still land.
            shooter.GetComponentInChildren<RangeWeapon>().Attack(target.data.mainRig.position, target.data.mainRig, Vector3.zero);
            host.Run.RunFrames(10);
            ArenaMountedBody.Shift(target, step); // moves during the wind-up
            host.Run.RunFrames(60);
            // ToArray reads the log once, here; an empty result means nothing logged a hit from
            // this shooter.
            return log().Where(l => l.Contains(" from " + shooter.name + " (Red)")).ToArray();
        }

        [Fact]
        public void APrecisionAimedArrowHitsATargetThatMovedDuringTheWindUpWhereAPlainArrowMisses()
        {
            var precise = ScriptableObject.CreateInstance<UnitBlueprint>();
            // The blueprint from CreateInstance gets its id (-2, 900002) and the name "Marksman"
            // by setting the private entity field directly.
            AccessTools.Field(typeof(UnitBlueprint), "m_entity").SetValue(precise, new DatabaseEntity(new DatabaseID(-2, 900002), "Marksman"));
            // The marksman reuses the crossbow's base, so the only difference between the two
            // shooters is the right-hand weapon.
            precise.UnitBase = Crossbow.UnitBase;
            precise.RightWeapon = DM.ContentDatabase.Instance().AssetLoader.LoadAsset<GameObject>(new DatabaseID(-1, 629305007));
            try
            {
                Unit target = Stand(Giant, -4f, -3f, Team.Blue);
                foreach (Rigidbody body in target.GetComponentsInChildren<Rigidbody>()) body.isKinematic = true; // only the test moves it
                Unit marksman = Stand(precise, -12f, -2f, Team.Red), plain = Stand(Crossbow, -12f, -4f, Team.Red);
                host.Run.RunFrames(5);
                // The target steps 2 units along +z for the marksman's shot and must take 80
                // damage; it then steps back 2 units along -z for the plain crossbow, whose shot
                // must hit nothing.
                Assert.Contains(Shoot(marksman, target, new Vector3(0f, 0f, 2f)), l => l.Contains("R. Giant (Blue) took 80"));
                Assert.Empty(Shoot(plain, target, new Vector3(0f, 0f, -2f)));
            }
            finally { Die(); }
        }

        [Fact]
        public void AShotFromBehindItsOwnTowerPassesThroughItToTheEnemyInFront()
        {
            try
            {
                ArenaTower tower = ArenaNavTests.Match(host).Towers.First(t => t.Index == 2); // red's south princess tower, x -8.45
                // Both units stand on the line z = -7.27, and the tower at x -8.45 lies between
                // the shooter at -12.5 and the target at -4.5, so the shot must cross it.
                Unit target = Stand(Giant, -4.5f, -7.27f, Team.Blue), shooter = Stand(Crossbow, -12.5f, -7.27f, Team.Red);
                host.Run.RunFrames(5);
                float health = tower.Unit.data.health;
                Assert.Contains(Shoot(shooter, target, Vector3.zero), l => l.Contains("R. Giant (Blue) took 80"));
                // The tower's health is unchanged, which shows the shot passed through its own
                // tower instead of striking it.
                Assert.Equal(health, tower.Unit.data.health);
            }
            finally { Die(); }
        }

        private void Die()
        {
            // This skips units that are destroyed or already dead, so a unit the shot has killed
            // is not killed a second time.
            foreach (Unit unit in placed) if (unit && !unit.data.Dead) unit.data.healthHandler.Die();
        }
    }
}

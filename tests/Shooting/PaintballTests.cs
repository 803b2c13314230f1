/*
 * Exercises Paintball collision handling without running physics. Each test builds a ball from the
 * ShootingScene prefab and launches it with Fire, then calls OnCollisionEnter through SendMessage
 * with a hand-made Collision from Contact. Prefab fields such as bounceChance and reboundChance
 * are set to 0 or 100 per test, so the random branch a test checks either always or never happens.
 * The assertions read the ball's collider and rigidbody state, the target's networked hit count or
 * damage events, and whether the ball object still exists after simulated time.
 */
using UnityEngine;
using Xunit;

public class PaintballTests : EngineTest
{
    /// <summary>
    /// The ball is placed at the shot origin and given its velocity before it is initialised.
    /// Contact later reads that same velocity, so a test must build its contact while the ball
    /// still carries the speed it wants to check.
    /// </summary>
    static Paintball Fire(Paintball prefab, Player owner, bool local, Vector3 from, Vector3 velocity)
    {
        var ball = Object.Instantiate(prefab, from, Quaternion.identity);
        ball.Rigidbody.velocity = velocity;
        ball.BeingShot(true);
        ball.Init(local, owner, null, null);
        ball.InitShootPos(from);
        return ball;
    }

    /// <summary>
    /// The relative velocity is the ball's velocity negated, since the target stands still. A ball
    /// fired at (50, 0, 0) gives (-50, 0, 0), with the contact point lying on the ball's own
    /// collider against the other collider.
    /// </summary>
    static Collision Contact(Collider other, Paintball ball, Vector3 point, Vector3 normal) =>
        new Collision(other, -ball.Rigidbody.velocity, new ContactPoint(point, normal, ball.Collider, other));

    /// <summary>
    /// Uses the first entry of the player's collider list as the body the ball strikes.
    /// </summary>
    static Collider Body(Player player) => player.Data.Colliders[0];

    [Fact]
    public void OwnBallHittingAPlayerReportsTheHitToTheServer()
    {
        var match = MatchScene.Start(hitCount: 3);
        var red = match.SpawnPlayer(TeamName.Red, Vector3.zero);
        var blue = match.SpawnPlayer(TeamName.Blue, new Vector3(10, 0, 0));
        match.EnterRound();
        // A bounce chance of 0 makes the owner's hit on blue always register instead of bouncing
        // off.
        var prefab = ShootingScene.PaintballPrefab().Set("bounceChance", 0);
        var ball = Fire(prefab, red, true, new Vector3(0, 1, 0), new Vector3(50, 0, 0));

        ball.gameObject.SendMessage("OnCollisionEnter", Contact(Body(blue), ball, new Vector3(10, 1, 0), Vector3.left));

        // After a registered hit, blue's networked count is 1, and the ball is stopped: its
        // collider is off and its rigidbody is kinematic.
        Assert.Equal(1, blue.Network.NetworkHitCount.Value);
        Assert.False(ball.Collider.enabled);
        Assert.True(ball.Rigidbody.isKinematic);
    }

    [Fact]
    public void LongShotsMayBounceOffAndOtherBallsAreIgnored()
    {
        var match = MatchScene.Start(hitCount: 3);
        var red = match.SpawnPlayer(TeamName.Red, Vector3.zero);
        var blue = match.SpawnPlayer(TeamName.Blue, new Vector3(30, 0, 0));
        match.EnterRound();
        // A bounce chance of 100 makes the 30-unit shot at blue bounce rather than score. An
        // absorption of 0.5 takes the x speed from 50 to 25, which the last assertion checks to
        // three decimal places.
        var prefab = ShootingScene.PaintballPrefab().Set("bounceChance", 100).Set("hitVelocityAbsorbtion", 0.5f);
        var ball = Fire(prefab, red, true, new Vector3(0, 1, 0), new Vector3(50, 0, 0));

        var other = Fire(prefab, red, true, new Vector3(0, 1, 0), new Vector3(50, 0, 0));
        // A contact with another ball from the same owner is expected to be ignored, so the first
        // ball keeps its collider enabled and its full velocity for the next contact.
        ball.gameObject.SendMessage("OnCollisionEnter", Contact(other.Collider, ball, new Vector3(5, 1, 0), Vector3.left));
        Assert.True(ball.Collider.enabled);

        ball.gameObject.SendMessage("OnCollisionEnter", Contact(Body(blue), ball, new Vector3(30, 1, 0), Vector3.left));
        Assert.Equal(0, blue.Network.NetworkHitCount.Value);
        Assert.False(ball.Rigidbody.isKinematic);
        Assert.Equal(25f, ball.Rigidbody.velocity.x, 3);
    }

    [Fact]
    public void OfflineBallHitsTheLocalPlayer()
    {
        // The player is built outside any match, and one engine step lets it finish setting up
        // before the damage listener is attached.
        var player = MatchScene.BuildPlayer(ScriptableObject.CreateInstance<KillstreakInfo>(), Vector3.zero);
        EngineHost.Step();
        int damage = 0;
        player.Data.DamageTaken.EventHappened += _ => damage++;

        // With no owner and local set to false, the ball takes the offline path, where the player
        // it strikes takes the damage directly.
        var ball = Fire(ShootingScene.PaintballPrefab(), null, false, new Vector3(5, 1, 0), new Vector3(-50, 0, 0));
        ball.gameObject.SendMessage("OnCollisionEnter", Contact(Body(player), ball, new Vector3(0, 1, 0), Vector3.right));

        // Exactly one damage event fires for the single contact, and stamina reads 90 afterwards.
        Assert.Equal(1, damage);
        Assert.Equal(90f, player.Data.Stamina.Value);
    }

    [Fact]
    public void EnvironmentHitSplatsOrReboundsAndBallsDespawn()
    {
        // A rebound chance of 0 forces the first wall hit to splat; the lifetimes of 1 s after a
        // collision and 5 s in flight drive the despawn checks below.
        var prefab = ShootingScene.PaintballPrefab(collisionLifetime: 1f, maxLifetime: 5f).Set("reboundChance", 0);
        // The wall sits on the Bunker layer, the only layer in the prefab's decal mask, so its hit
        // is treated as environment.
        var wall = new GameObject("Bunker") { layer = LayerMask.NameToLayer("Bunker") }.AddComponent<BoxCollider>();
        var ball = Fire(prefab, null, true, Vector3.zero, new Vector3(0, 0, 50));
        var decal = ball.transform.Find("Decal").GetComponent<ParticleSystem>();

        ball.gameObject.SendMessage("OnCollisionEnter", Contact(wall, ball, new Vector3(0, 1, 5), Vector3.back));
        Assert.True(ball.Rigidbody.isKinematic);
        // The ball is parked just off the wall along the contact normal: z = 5 + (-1 × 0.02) =
        // 4.98, with x and y taken from the contact point.
        Assert.Equal(new Vector3(0, 1, 4.98f), ball.transform.position);
        Assert.True(decal.isPlaying);
        // 1.1 s passes the 1 s collision lifetime. Unity's overloaded equality reports a destroyed
        // object as null.
        EngineHost.Run(1.1f);
        Assert.True(ball == null);

        // With a rebound chance of 100, the ball keeps a dynamic rigidbody and flies on, but its
        // collider is turned off.
        var bouncy = Fire(prefab.Set("reboundChance", 100), null, true, Vector3.zero, new Vector3(0, 0, 50));
        bouncy.gameObject.SendMessage("OnCollisionEnter", Contact(wall, bouncy, new Vector3(0, 1, 5), Vector3.back));
        Assert.False(bouncy.Rigidbody.isKinematic);
        Assert.False(bouncy.Collider.enabled);

        // An untouched ball is still alive at 4.5 s, under the 5 s maximum, and is gone once 5.5 s
        // have passed in total.
        var flying = Fire(prefab, null, true, Vector3.zero, new Vector3(0, 0, 50));
        EngineHost.Run(4.5f);
        Assert.True(flying != null);
        EngineHost.Run(1f);
        Assert.True(flying == null);
    }
}

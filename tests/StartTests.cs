using UnityEngine;
using Xunit;

public class StartTests
{
    /// <summary>Loads the plug-in as the mod loader does and presses its command-all key.</summary>
    [Fact]
    public void CommandAllKeyMakesANearbyTameFollow()
    {
        var player = Scene.Fresh();
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        Scene.Run(20);
        Assert.Null(Scene.FollowTarget(wolf));

        ZInput.PressKey(KeyCode.H);
        Engine.Frame();

        Assert.Same(player.gameObject, Scene.FollowTarget(wolf));
    }
}

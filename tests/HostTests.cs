/*
 * Drives a GameScene through HostShell command lines and checks both the text each line returns
 * and the scene's gameState behind it. Each test gets a fresh scene and shell. The constructor
 * runs two frames before any test types its first line. A line names an object, a method and
 * arguments, and the reply is the visible text or, for a line that can't run, text starting with
 * "! ".
 */
using Calvabex.GemRush;
using Host;
using UnityEngine;
using Xunit;

// The host as the README starts it: the scene GameScene builds, driven by typed lines.
public class HostTests : EngineTest
{
	readonly GameScene scene;
	readonly HostShell shell;

	public HostTests()
	{
		scene = GameScene.Build();
		shell = new HostShell(scene);
		shell.Execute("frames 2");
	}

	[Fact]
	public void TypedLinesPlayABotGameToItsEnd()
	{
		shell.Execute("gameView StartGame Crisis Soulstone,Electrum BotAdept,BotAdept");
		string seen = "";
		// Runs at most 60 batches of 600 frames. The loop stops as soon as the game is over, so
		// seen holds the output of the batch in which it ended, and that output must show the win
		// panel.
		for (int i = 0; i < 60 && !scene.gameView.gameState.gameIsOver; i++)
			seen = shell.Execute("frames 600");
		Assert.True(scene.gameView.gameState.gameIsOver);
		Assert.Contains("winCrisisPanel:", seen);
	}

	[Fact]
	public void TypedLinesPlayAHotseatTurnAndShowWhatIsVisible()
	{
		// Both players are LocalHuman, so the view shows whichever player is to play, and the
		// returned text names that player.
		string seen = shell.Execute("gameView StartGame Crisis Soulstone,Electrum LocalHuman,LocalHuman Purification,Contemplation");
		Assert.Contains("Soulstone dwarf (to play)", seen);
		shell.Execute("gameView DefaultAction");
		// After the first player's default action, the game waits in the burn phase.
		Assert.Equal(TurnPhase.Burn, scene.gameView.gameState.Phase);
		seen = shell.Execute("gameView BurnConsideredCards");
		// Burning the considered cards ends the first turn, and the viewpoint follows the current
		// player to player 1.
		Assert.Equal(1, scene.gameView.gameState.currentPlayerNum);
		Assert.Equal(1, scene.gameView.ViewpointPlayerNum);
		Assert.Contains("Electrum dwarf (to play)", seen);
	}

	[Fact]
	public void IllegalActionsAndBadLinesAreShownAndChangeNothing()
	{
		shell.Execute("gameView StartGame");
		var phase = scene.gameView.gameState.Phase;
		// A game action the rules refuse still returns text, with the refusal shown as an
		// errorMessage line.
		Assert.Contains("errorMessage:", shell.Execute("mapView Rotate 0"));
		// A bad argument and an unknown object are both refused by the shell with the "! " prefix,
		// and they don't reach the game.
		Assert.StartsWith("! ", shell.Execute("gameView MoveTo nowhere"));
		Assert.StartsWith("! ", shell.Execute("nobody Quit"));
		// None of the three lines changed the phase.
		Assert.Equal(phase, scene.gameView.gameState.Phase);
	}
}

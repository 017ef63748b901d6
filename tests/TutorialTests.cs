/*
 * Plays the scripted tutorial through the GameView of a built scene. Two frames are run before
 * StartTutorial and two after, then the tests submit orders with TryOrder. One test submits each
 * required order in turn and checks that the tutorial ends and normal play goes on. The other
 * checks that orders off the script are refused, with the visible error text and step, and that
 * the game state stays the same.
 */
using Calvabex.GemRush;
using Host;
using UnityEngine;
using Xunit;

// The tutorial script (src/Data/Tutorial.txt) played through GameView as the host's scene holds it.
public class TutorialTests : EngineTest
{
	readonly GameScene scene;

	public TutorialTests()
	{
		scene = GameScene.Build();
		FrameLoop.Run(2);
		scene.gameView.StartTutorial();
		FrameLoop.Run(2);
	}

	[Fact]
	public void EveryStepIsLegalAndTheGameGoesOnAfterTheLast()
	{
		var tutorial = scene.tutorial;
		Assert.True(tutorial.requiredOrders.Count > 10);
		// Loops over a copy of requiredOrders, so it doesn't depend on the list staying the same
		// while orders are taken.
		foreach (var order in tutorial.requiredOrders.ToArray())
		{
			Assert.False(tutorial.TutorialIsOver());
			Assert.Equal(OrderLegality.Legal, scene.gameView.TryOrder(order));
		}
		Assert.True(tutorial.TutorialIsOver());
		// Once the last step is done, the tutorial's object is deactivated.
		Assert.False(tutorial.gameObject.activeInHierarchy);

		var game = scene.gameView.gameState;
		Assert.Equal(2, game.turnNum);
		Assert.Equal(0, game.currentPlayerNum);
		// After the script the game is at turn 2 with player 0 to play, and ordinary orders are
		// accepted.
		Assert.Equal(OrderLegality.Legal, scene.gameView.TryOrder(Order.DefaultAction));
	}

	[Fact]
	public void AnOrderOtherThanTheExpectedOneIsRefusedAndChangesNothing()
	{
		var game = scene.gameView.gameState;
		// Before the player clicks Continue, every game order is refused with WrongPhase, and the
		// error says to click Continue.
		Assert.Equal(OrderLegality.WrongPhase, scene.gameView.TryOrder(Order.DefaultAction));
		Assert.Contains("errorMessage: Click \"Continue\" to proceed", HostShell.Visible());

		scene.tutorial.Continue();
		// Continue clears the error message.
		Assert.DoesNotContain("errorMessage:", HostShell.Visible());
		scene.tutorial.Continue();
		// Once the script expects a move, an order other than the expected one is still refused.
		Assert.Equal(OrderLegality.WrongPhase, scene.gameView.TryOrder(Order.DefaultAction));
		FrameLoop.Run(2);
		// This error text appears only after frames have run.
		Assert.Contains("errorMessage: Follow the tutorial instructions", HostShell.Visible());
		// The refused order left the phase, the hand and the tutorial step as they were.
		Assert.Equal(TurnPhase.Move, game.Phase);
		Assert.Equal(4, game.CurrentPlayer.hand.Count);
		Assert.Equal(2, scene.tutorial.currentStep);
		Assert.Contains("tutorialInstruction: You may walk up to 3 rooms", HostShell.Visible());
	}
}

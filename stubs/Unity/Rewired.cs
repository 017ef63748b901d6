// Stand-in for the Rewired input asset: only what the game's scripts call.
namespace Rewired
{
}

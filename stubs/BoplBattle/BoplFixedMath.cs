// Stand-in for the game's BoplFixedMath: 32.32 fixed-point numbers and vectors. Not the game's code.
namespace BoplFixedMath
{
    public partial struct Fix { }
    public partial struct Vec2 { }
}

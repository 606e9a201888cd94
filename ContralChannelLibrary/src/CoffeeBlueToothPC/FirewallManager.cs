/*
 * Holds FirewallManager, an internal class that declares no members.
 */
namespace CoffeeBlueToothPC
{
    internal class FirewallManager
    {

    }
}

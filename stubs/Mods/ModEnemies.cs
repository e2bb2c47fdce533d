// Stand-in for the other mods' enemies that the plug-in tells apart by their full type names.
namespace Locker.MonoBehaviours
{
    public class LockerAI : EnemyAI { }
}

namespace ShyGuy.AI
{
    public class ShyGuyAI : EnemyAI { }
}

namespace Observers
{
    public class ObserversAI : EnemyAI { }
}

/*
 * Abstract base whose constructor keeps the given module task in a private field, accepting null
 * without a check.
 */
using Platform.Modules.Abstract;

namespace Platform.Modules.Implementation
{
    public abstract class ModuleTaskManager
    {
        private IModuleTask _ModuleTask = null;
        public ModuleTaskManager(IModuleTask task)
        {
            _ModuleTask = task;
        }
    }
}

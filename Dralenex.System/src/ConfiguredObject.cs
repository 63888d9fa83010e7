/*
 * Pairs an arbitrary object with the context it was configured in and a flag saying whether it may
 * be cached.
 */
namespace Dralenex.System
{
    public class ConfiguredObject
    {
        private ConfiguredObjectContext _Context;

        private bool _Cacheable;

        private object _Object;

        /// <summary>
        /// Objects built without the flag are cacheable.
        /// </summary>
        public ConfiguredObject(ConfiguredObjectContext context, object @object) : this(context, @object, true)
        {
        }

        public ConfiguredObject(ConfiguredObjectContext context, object @object, bool cacheable)
        {
            _Context = context;
            _Object = @object;
            _Cacheable = cacheable;
        }

        /// <summary>
        /// Nulls sort before non-null objects and two nulls are equal. Otherwise ordering comes
        /// only from the two contexts, so the wrapped objects play no part.
        /// </summary>
        public static int Compare(ConfiguredObject object1, ConfiguredObject object2)
        {
            if (object1 == null && object2 == null)
            {
                return 0;
            }

            if (object1 == null)
            {
                return -1;
            }

            if (object2 == null)
            {
                return 1;
            }

            return ConfiguredObjectContext.Compare(object1.Context, object2.Context);
        }

        public bool Cacheable
        {
            get
            {
                return _Cacheable;
            }
        }

        public ConfiguredObjectContext Context
        {
            get
            {
                return _Context;
            }
        }

        /// <summary>
        /// Untyped because this class stores any object without checking its type.
        /// </summary>
        public object UntypedObject
        {
            get
            {
                return _Object;
            }
        }
    }
}

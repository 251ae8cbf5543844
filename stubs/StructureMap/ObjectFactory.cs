// Stand-in for StructureMap 2.x's static ObjectFactory, which no served StructureMap has.
// The processors call ObjectFactory.GetInstance<T>(); this hands on to a StructureMap 4.7.1 Container.
using System;

namespace StructureMap
{
    public static class ObjectFactory
    {
        private static IContainer _container = new Container();

        public static IContainer Container
        {
            get { return _container; }
        }

        public static void Initialize(Action<ConfigurationExpression> configure)
        {
            _container = new Container(configure);
        }

        public static T GetInstance<T>()
        {
            return _container.GetInstance<T>();
        }
    }
}

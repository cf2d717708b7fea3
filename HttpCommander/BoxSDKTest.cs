using System;
using System.Reflection;
using Box.V2.Exceptions;

namespace HttpCommander
{
    public class BoxSDKTest
    {
        /// <summary>
        /// Checks whether BoxException can be created
        /// through its public parameterless constructor
        /// </summary>
        /// <returns>true if the instance was created</returns>
        public static bool Run()
        {
            // Any failure, including a missing constructor that leaves ci null, reports false
            // instead of throwing.
            try
            {
                Type type = typeof(BoxException);
                ConstructorInfo ci = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public,
                    null, new Type[0], null);
                ci.Invoke(new object[0]);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

    }
}

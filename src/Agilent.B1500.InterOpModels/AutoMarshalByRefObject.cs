/*
 * Empty MarshalByRefObject subclass; derived types are marshaled by reference, not copied.
 */
using System;

namespace Agilent.B1500.InterOpModels
{
    public class AutoMarshalByRefObject : MarshalByRefObject
    {
    }
}

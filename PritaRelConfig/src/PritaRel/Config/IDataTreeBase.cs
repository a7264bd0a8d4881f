/*
 * Contract for a named data tree element with its descriptor.
 */
using System;

namespace PritaRel.Config
{
    public interface IDataTreeBase
    {
        String Name{get;}
        DescTreeBase Desc{get;}
    }
}

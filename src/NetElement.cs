/*
 * Numbers each new network element from a static counter, so ids run 1, 2, 3 in creation order.
 */
using System;

namespace GartaRex
{
    [Serializable]
    public class NetElement:Element
    {
        static int NumberNetElements;
        static NetElement() { NumberNetElements = 0; }
        protected NetElement() {
            NumberNetElements++;
            id = NumberNetElements;
        }
    }
}

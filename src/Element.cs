/*
 * Defines a serializable base item with an id, name, description and selection flag, plus empty
 * virtual drawing hooks for subclasses to override.
 */
using System;

namespace GartaRex
{
    [Serializable()]
    public class Element
    {
        /// <summary>
        /// Only subclasses can assign this, since Id is read-only.
        /// </summary>
        protected int id;
        public int Id { get { return id; } }

        public bool Selected = false;
        public string name = "";
        public string descr = "";

        public Element()
        {
            Selected = false;
            name = "";
            descr = "";
        }

        public virtual void Draw(System.Drawing.Graphics gr)
        {
        }

        /// <summary>
        /// Empty here, like Draw, so a base item draws nothing.
        /// </summary>
        public virtual void DrawSelected(System.Drawing.Graphics gr)
        {
        }
    }
}

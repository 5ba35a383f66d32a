// Stands in for Unity's UI Toolkit element tree that editor windows have; no window here lays one out.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class VisualElement
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();

        public Rect layout { get; } = new Rect();

        public VisualElement ElementAt(int index)
        {
            return _children[index];
        }
    }
}

/*
 * Keeps one parser state's actions in two forms: a dense array read by position through
 * ActionCount and GetAction, and a transition vector that GetActionBySymbolIndex indexes directly
 * by symbol index.
 */
namespace GoldParser {
    public class LRState {
        private int m_index;
        private LRStateAction[] m_actions;
        internal LRStateAction[] m_transitionVector;
        public LRState(int index, LRStateAction[] actions, LRStateAction[] transitionVector) {
            this.m_index = index;
            this.m_actions = actions;
            this.m_transitionVector = transitionVector;
        }
        public int Index {
            get {
                return this.m_index;
            }
        }
        public int ActionCount {
            get {
                return this.m_actions.Length;
            }
        }
        public LRStateAction GetAction(int index) {
            return this.m_actions[index];
        }
        /// <summary>
        /// The symbol index must lie inside the vector given to the constructor, or the array
        /// access throws.
        /// </summary>
        public LRStateAction GetActionBySymbolIndex(int symbolIndex) {
            return this.m_transitionVector[symbolIndex];
        }
    }
}

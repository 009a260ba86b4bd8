/*
 * Holds a command id, a component id and a parameter list. The list starts empty and is never
 * replaced, so callers fill it through Params.
 */
using System.Collections.Generic;

namespace Qualevex.Utilities {
    public class Command {
        private int cmd_id;
        private int comp_id;
        private IList<CmdParam> _params = new List<CmdParam>();

        public Command() {
        }

        public int CmdId {
            get { return cmd_id; }
            set { cmd_id = value; }
        }

        public int CompID {
            get { return comp_id; }
            set { comp_id = value; }
        }

        public IList<CmdParam> Params {
            get { return _params; }
        }


    }
}

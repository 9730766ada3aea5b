using WelveMex.ClickerAce.Library.Operations;
using System.Collections.Generic;

namespace WelveMex.ClickerAce.Core.Views.Operations.Commons
{
    /// <summary>
    /// Payload carried during a drag: the dragged steps, the step under the pointer and how the
    /// pointer hit it.
    /// </summary>
    public class OperationDragData
    {
        public OperationDragData(OperateInfo target, IEnumerable<OperateInfo> dragDatas, OperationTarget hitType)
        {
            DragDatas = dragDatas;
            HitType = hitType;
            Target = target;
        }
        public IEnumerable<OperateInfo> DragDatas { get; }

        public OperationTarget HitType { get; }

        public OperateInfo Target { get; }
    }
}

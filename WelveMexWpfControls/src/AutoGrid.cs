/*
 * Places children of a grid into successive cells in reading order, filling along Orientation up
 * to ColumnCount (horizontal) or RowCount (vertical) and then wrapping, while growing the base
 * grid's row or column count as needed. A cursor made of CurrentRow, CurrentCol and CurrentSpan is
 * shared by placement and removal. OnVisualChildrenChanged sends each added child that lacks a
 * local Grid.Row or Grid.Column to AddChild, which advances the cursor. It sends each removed
 * child to RemoveChild, which shifts later children back one cell and rebuilds the cursor from
 * what remains. Changing Orientation, RowCount or ColumnCount resets the base counts and the
 * cursor and places every child again from the start.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace WelveMex.Wpf.Controls
{
    /// <summary>
    /// 自动布局网格（子元素动态添加时，会根据方向属性将子元素顺序排布在空闲网格位置）
    /// </summary>
    public class AutoGrid : ExpandableGrid
    {
        #region Properties

        /// <summary>
        /// 子元素布局方向
        /// </summary>
        public Orientation Orientation
        {
            get => (Orientation)GetValue( OrientationProperty );
            set => SetValue( OrientationProperty, value );
        }
        /// <summary>
        /// Defaults to Horizontal. A change places all existing children again through
        /// RefreshChildrenGridProperty, overwriting their Grid.Row and Grid.Column.
        /// </summary>
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register( "Orientation", typeof(Orientation), typeof(AutoGrid), new UIPropertyMetadata( Orientation.Horizontal, ( sender, e ) =>
            {
                if (sender is AutoGrid autoGrid)
                {
                    autoGrid.RefreshChildrenGridProperty();
                }
            } ) );

        /// <summary>
        /// 行数量
        /// </summary>
        public int RowCount
        {
            get => (int)GetValue( RowCountProperty );
            set => SetValue( RowCountProperty, value );
        }
        /// <summary>
        /// The declared height, which hides the base grid's RowCount; AddChild and RemoveChild grow
        /// or shrink the base value apart from it. In vertical mode it is the wrap limit, and with
        /// the default 0 each child starts a new column.
        /// </summary>
        public static readonly DependencyProperty RowCountProperty =
            DependencyProperty.Register( "RowCount", typeof(int), typeof(AutoGrid), new UIPropertyMetadata( 0, ( sender, e ) =>
            {
                if (sender is AutoGrid autoGrid)
                {
                    autoGrid.RefreshChildrenGridProperty();
                }
            } ) );

        /// <summary>
        /// 列数量
        /// </summary>
        public int ColumnCount
        {
            get => (int)GetValue( ColumnCountProperty );
            set => SetValue( ColumnCountProperty, value );
        }
        /// <summary>
        /// Hides the base value in the same way and is the wrap limit in horizontal mode.
        /// </summary>
        public static readonly DependencyProperty ColumnCountProperty =
            DependencyProperty.Register( "ColumnCount", typeof(int), typeof(AutoGrid), new UIPropertyMetadata( 0, ( sender, e ) =>
            {
                if (sender is AutoGrid autoGrid)
                {
                    autoGrid.RefreshChildrenGridProperty();
                }
            } ) );

        #endregion

        #region Methods

        protected override void OnVisualChildrenChanged( DependencyObject visualAdded, DependencyObject visualRemoved )
        {
            base.OnVisualChildrenChanged( visualAdded, visualRemoved );

            if (visualAdded != null)
            {
                // ReadLocalValue gives UnsetValue when no local value exists, so a child missing
                // either coordinate is placed automatically and gets both overwritten. A child
                // with both set keeps its cell and does not move the cursor.
                var row = visualAdded.ReadLocalValue( Grid.RowProperty );
                var column = visualAdded.ReadLocalValue( Grid.ColumnProperty );
                if ( row.Equals( DependencyProperty.UnsetValue ) || column.Equals( DependencyProperty.UnsetValue ) )
                {
                    AddChild( visualAdded );
                }
            }

            if (visualRemoved != null)
            {
                // Every removed child is handled here, whether it was placed automatically or not.
                RemoveChild( visualRemoved );
            }
        }

        /// <summary>
        /// 刷新子元素的网格位置坐标
        /// </summary>
        private void RefreshChildrenGridProperty()
        {
            // Setting the base counts back to the declared values drops growth from earlier
            // placements; AddChild grows them again as it walks the children.
            base.RowCount = RowCount;
            base.ColumnCount = ColumnCount;
            // -1 marks the cursor as unplaced, so the first AddChild starts at cell (0,0) without
            // using CurrentSpan.
            CurrentRow = -1;
            CurrentCol = -1;

            if (VisualChildrenCount > 0)
            {
                // Every child is placed again in Children order, including children that had an
                // explicit Grid.Row and Grid.Column.
                foreach (var child in Children.OfType<DependencyObject>())
                {
                    AddChild( child );
                }
            }
        }

        #region Add Child

        /// <summary>
        /// 当前行
        /// </summary>
        private int CurrentRow { get; set; } = -1;

        /// <summary>
        /// 当前列
        /// </summary>
        private int CurrentCol { get; set; } = -1;

        /// <summary>
        /// Span of the child last placed at the cursor, along the orientation.
        /// </summary>
        private int CurrentSpan { get; set; } = 1;

        /// <summary>
        /// 执行添加子元素
        /// </summary>
        private void AddChild( DependencyObject child )
        {
            // Spans are read as effective values, so a span set by a style also counts.
            var childRowSpan = (child.GetValue( Grid.RowSpanProperty ) as int?) ?? 1;
            var childColumnSpan = (child.GetValue( Grid.ColumnSpanProperty ) as int?) ?? 1;
            
            switch (Orientation)
            {
            case Orientation.Horizontal:
                if (CurrentCol != -1)
                {
                    // Advances the cursor past the previous child's span and keeps the row while it
                    // stays below ColumnCount. With ColumnCount 3 and spans of 1, children go to
                    // (0,0), (0,1), (0,2), (1,0). With ColumnCount 0, each child gets its own row.
                    if ( ( CurrentCol += CurrentSpan ) < ColumnCount ) break;
                }

                CurrentCol = 0;
                // Starts a new row; the base grid gains a row only when the cursor passes its
                // current last row.
                if ( ++CurrentRow >= base.RowCount ) base.RowCount = CurrentRow + 1;
                break;

            // Mirrors the horizontal case with rows and columns swapped. With RowCount 2 and spans
            // of 1, children go to (0,0), (1,0), (0,1).
            case Orientation.Vertical:
                if (CurrentRow != -1)
                {
                    if ( ( CurrentRow += CurrentSpan ) < RowCount ) break;
                }
                
                CurrentRow = 0;
                if ( ++CurrentCol >= base.ColumnCount ) base.ColumnCount = CurrentCol + 1;
                break;
            }

            child.SetValue( Grid.RowProperty, CurrentRow );
            child.SetValue( Grid.ColumnProperty, CurrentCol );
            // The span is stored rather than used now, so the next child is pushed past this
            // child's cells along the orientation.
            CurrentSpan = Orientation == Orientation.Horizontal ? childColumnSpan : childRowSpan;
        }

        #endregion

        #region Remove Child

        /// <summary>
        /// 正常步进控制
        /// </summary>
        /// <param name="child"></param>
        private void RemoveChild( DependencyObject child )
        {
            // When there is no plain int local value, the cast yields null and the index becomes
            // -1.
            var rowIndex = (child.ReadLocalValue( Grid.RowProperty ) as int?) ?? -1;
            var columnIndex = (child.ReadLocalValue( Grid.ColumnProperty) as int?) ?? -1;

            // 如果被移除的子级没有索引坐标，则重排所有子级
            if ( rowIndex == -1 || columnIndex == -1 )
            {
                RefreshChildrenGridProperty();
                return;
            }

            if (VisualChildrenCount > 0)
            {
                // The list is a snapshot of the children; it is also used below to rebuild the
                // cursor.
                var syncVisuals = Children.OfType<DependencyObject>().ToList();
                foreach (var uiChild in syncVisuals)
                {
                    var rIndex = (uiChild.GetValue( Grid.RowProperty ) as int?) ?? -1;
                    var cIndex = (uiChild.GetValue( Grid.ColumnProperty ) as int?) ?? -1;

                    if (rIndex == -1 || cIndex == -1) continue;

                    switch (Orientation)
                    {
                    case Orientation.Horizontal:
                        // Only children after the removed cell in reading order move back one
                        // cell. With ColumnCount 3, removing (0,1) moves (0,2) to (0,1), (1,0) to
                        // (0,2) and (1,1) to (1,0).
                        if ( rIndex > rowIndex || rIndex == rowIndex && cIndex > columnIndex )
                        {
                            if (0 == cIndex)
                            {
                                uiChild.SetValue( Grid.RowProperty, rIndex - 1);
                                // A child at column 0 wraps to the last declared column of the
                                // previous row; with ColumnCount 0 that is column 0.
                                uiChild.SetValue( Grid.ColumnProperty, System.Math.Max( this.ColumnCount - 1, 0 ) );
                            }
                            else
                            {
                                uiChild.SetValue( Grid.ColumnProperty, cIndex - 1 );
                            }
                        }

                        break;

                    case Orientation.Vertical:
                        // The same shift in column-major order: a child at row 0 moves to the last
                        // declared row of the previous column.
                        if ( cIndex > columnIndex || ( cIndex == columnIndex && rIndex > rowIndex ) )
                        {
                            if (0 == rIndex)
                            {
                                uiChild.SetValue( Grid.RowProperty, System.Math.Max( RowCount - 1, 0 ) );
                                uiChild.SetValue( Grid.ColumnProperty, cIndex - 1 );
                            }
                            else
                            {
                                uiChild.SetValue( Grid.RowProperty, rIndex - 1 );
                            }
                        }

                        break;
                    }
                }

                // With no children left, the base counts go back to the declared values and the
                // cursor to the start, so the next added child goes to the first cell. The removed
                // child's slot is already empty here, though it is still counted.
                if (!syncVisuals.Any())
                {
                    base.RowCount = this.RowCount;
                    base.ColumnCount = this.ColumnCount;
                    CurrentRow = -1;
                    CurrentCol = -1;
                    return;
                }

                switch (Orientation)
                {
                case Orientation.Horizontal:
                    // The cursor becomes the last occupied cell, from the highest row and the
                    // highest column within that row. A missing local value counts as 0. The base
                    // row count then shrinks to just cover that row.
                    CurrentRow = syncVisuals.Select( c => (c.ReadLocalValue( Grid.RowProperty ) as int?) ?? 0 ).Max();
                    CurrentCol = syncVisuals.Where( c => CurrentRow == ((c.ReadLocalValue( Grid.RowProperty ) as int?) ?? 0) )
                        .Select( c => (c.ReadLocalValue( Grid.ColumnProperty ) as int?) ?? 0 ).Max();

                    base.RowCount = CurrentRow + 1;
                    break;

                case Orientation.Vertical:
                    CurrentCol = syncVisuals.Select( c => ( c.ReadLocalValue( Grid.ColumnProperty ) as int? ) ?? 0 ).Max();
                    CurrentRow = syncVisuals.Where( c => CurrentCol == (( c.ReadLocalValue( Grid.ColumnProperty ) as int? ) ?? 0) )
                        .Select( c => ( c.ReadLocalValue( Grid.RowProperty ) as int? ) ?? 0 ).Max();

                    base.ColumnCount = CurrentCol + 1;
                    break;
                }

                // The next added child advances past the span of the child at the cursor.
                CurrentSpan = syncVisuals.Where( c => CurrentRow == ((c.ReadLocalValue( Grid.RowProperty ) as int?) ?? 0)
                        && CurrentCol == ((c.ReadLocalValue( Grid.ColumnProperty ) as int?) ?? 0) )
                    .Select( c => (int)c.GetValue( Orientation == Orientation.Horizontal ? Grid.ColumnSpanProperty : Grid.RowSpanProperty ) )
                    .DefaultIfEmpty( 1 ).Max();
            }
        }



        #endregion

        #endregion
    }
}

/*
 * Keeps the guidelines placed on a designer surface in two lists, one vertical and one horizontal,
 * each sorted by ReferencePosition. It answers which guideline lies nearest to a point or to the
 * edges of a box. Add and the PropertyChanged handler keep each list in ascending order, and the
 * four directional searches rely on that order: they walk the list from one end and stop at the
 * first guideline on the wanted side. The snap distance is held here and pushed onto every
 * guideline, both when it changes and when a guideline is added. Remove and ClearAllGuidelines
 * undo the PropertyChanged subscription that Add makes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.ComponentModel;

namespace TeltaTro.MelsaNex.Controls
{
    public class GuidelineSet
    {
        private GuidelineToolMode _guidelineToolMode;
        private double _snapDistance;

        private readonly GuidelineComparer _guidelineComparer;
        private readonly List<GuidelineAdorner> _horizontalGuidelines = new List<GuidelineAdorner>();
        private readonly List<GuidelineAdorner> _verticalGuidelines = new List<GuidelineAdorner>();
        private bool _snapToGuideLineOn = true;

        public GuidelineSet()
        {
            _guidelineComparer = new GuidelineComparer();
        }

        /// <summary>
        /// Treats two values as equal when they differ by at most 0.1% of the smaller magnitude.
        /// For example, 1000 and 1000.5 differ by 0.5, which is within 1000 × .001 = 1, so they are
        /// equal. When either value is 0 the tolerance is 0, and only an exact match counts.
        /// </summary>
        private static bool EqualDoubles(double a, double b)
        {
            return Math.Abs(a - b) <= (Math.Abs(a) > Math.Abs(b) ? Math.Abs(b) : Math.Abs(a)) * .001;
        }

        public double SnapDistance
        {
            get { return _snapDistance; }
            set
            {
                // Zero, negative and near-unchanged values are ignored. From the initial 0, any
                // positive value is taken, because the tolerance against 0 is 0.
                if (value > 0 && !EqualDoubles(_snapDistance, value))
                {
                    _snapDistance = value;
                    foreach (var g in _verticalGuidelines)
                        g.SnapDistance = _snapDistance;
                    foreach (var g in _horizontalGuidelines)
                        g.SnapDistance = _snapDistance;
                }
            }
        }

        public bool SnapToGuidelineOn
        {
            get
            {
                return _snapToGuideLineOn;
            }
            set
            {
                _snapToGuideLineOn = value;
            }
        }

        public bool HasVerticalGuidelines
        {
            get { return _verticalGuidelines.Count > 0; }
        }

        public bool HasHorizontalGuidelines
        {
            get { return _horizontalGuidelines.Count > 0; }
        }

        public bool IsEmpty
        {
            get { return !HasVerticalGuidelines && !HasHorizontalGuidelines; }
        }

        public GuidelineToolMode ToolMode
        {
            get { return _guidelineToolMode; }
            set { _guidelineToolMode = value; }
        }

        public bool Add(GuidelineAdorner guideline)
        {
            try
            {
                // The guideline gets the current snap distance before it is stored, so it matches
                // the guidelines already in the set.
                guideline.SnapDistance = _snapDistance;
                if (guideline.Orientation == GuidelineOrientation.Vertical)
                {
                    _verticalGuidelines.Add(guideline);
                    // Re-sorting after every add keeps the list ascending for the Find methods.
                    _verticalGuidelines.Sort(_guidelineComparer);
                }
                else
                {
                    _horizontalGuidelines.Add(guideline);
                    _horizontalGuidelines.Sort(_guidelineComparer);
                }
            }
            catch (System.ArgumentException)
            {
                // Sorting failed - the guideline can't be tracked,
                // but that shouldn't make us fail.
                return false;
            }

            // Subscribing only after a successful sort lets the set re-sort whenever this
            // guideline reports a property change.
            guideline.PropertyChanged += GuidelineReferencePositionChanged;
            
            return true;
        }

        public bool Remove(GuidelineAdorner guideline)
        {
            // The list is picked by the guideline's Orientation at removal time. The method
            // returns false when the guideline is not in that list.
            guideline.PropertyChanged -= GuidelineReferencePositionChanged;
            if (guideline.Orientation == GuidelineOrientation.Vertical)
                return _verticalGuidelines.Remove(guideline);
            return _horizontalGuidelines.Remove(guideline);
        }

        /// <summary>
        /// Scans the ascending list from its end and returns the first guideline at or left of x,
        /// which is the one with the largest position not beyond x. It returns null if every
        /// guideline lies to the right or the list is empty. With guidelines at 10, 40 and 80 and x
        /// = 50, 80 is passed over and 40 is returned.
        /// </summary>
        protected GuidelineAdorner FindNearestLeftVerticalGuideline(double x)
        {
            GuidelineAdorner leftGuideline = null;

            for (int loop = _verticalGuidelines.Count - 1; loop >= 0; loop--)
            {
                GuidelineAdorner guideline = _verticalGuidelines[loop];
                if (guideline.ReferencePosition <= x)
                {
                    leftGuideline = guideline;
                    break;
                }
            }
            return leftGuideline;
        }

        /// <summary>
        /// Mirrors the left search: it walks up from the start and returns the first guideline at
        /// or right of x. With guidelines at 10, 40 and 80 and x = 50, it returns 80. A guideline
        /// exactly at x is found by both searches.
        /// </summary>
        protected GuidelineAdorner FindNearestRightVerticalGuideline(double x)
        {
            GuidelineAdorner rightGuideline = null;

            foreach (GuidelineAdorner guideline in _verticalGuidelines)
                if (guideline.ReferencePosition >= x)
                {
                    rightGuideline = guideline;
                    break;
                }
            return rightGuideline;
        }

        /// <summary>
        /// Same backward scan on the horizontal list: returns the guideline with the largest
        /// position not greater than y, or null.
        /// </summary>
        protected GuidelineAdorner FindNearestTopHorizontalGuideline(double y)
        {
            GuidelineAdorner nearestGuideline = null;

            for (int loop = _horizontalGuidelines.Count - 1; loop >= 0; loop--)
            {
                GuidelineAdorner guideline = _horizontalGuidelines[loop];
                if (guideline.ReferencePosition <= y)
                {
                    nearestGuideline = guideline;
                    break;
                }
            }
            return nearestGuideline;
        }

        /// <summary>
        /// Returns the horizontal guideline with the smallest position not less than y, or null.
        /// </summary>
        protected GuidelineAdorner FindNearestBottomHorizontalGuideline(double y)
        {
            GuidelineAdorner nearestGuideline = null;

            foreach (GuidelineAdorner guideline in _horizontalGuidelines)
                if (guideline.ReferencePosition >= y)
                {
                    nearestGuideline = guideline;
                    break;
                }
            return nearestGuideline;
        }

        /// <summary>
        /// Moves pos onto the nearest guideline on the requested side and returns true. When that
        /// side has no guideline, pos is left unchanged and the method returns false.
        /// </summary>
        public bool FindNearestGuideline(GuidelineSnapDirection snapDirection, ref double pos)
        {
            bool bRet = false;
            GuidelineAdorner guideline = null;
            switch (snapDirection)
            {
                case GuidelineSnapDirection.Left:
                    guideline = FindNearestLeftVerticalGuideline(pos);
                    break;
                case GuidelineSnapDirection.Right:
                    guideline = FindNearestRightVerticalGuideline(pos);
                    break;
                case GuidelineSnapDirection.Top:
                    guideline = FindNearestTopHorizontalGuideline(pos);
                    break;
                case GuidelineSnapDirection.Bottom:
                    guideline = FindNearestBottomHorizontalGuideline(pos);
                    break;
            }
            if (guideline != null)
            {
                pos = guideline.ReferencePosition;
                bRet = true;
            }
            return bRet;
        }

        /// <summary>
        /// Compares each edge of a box with the guideline beyond it on its own side: left and top
        /// with guidelines at or before them, right and bottom with guidelines at or after them.
        /// The closer of left/right and the closer of top/bottom are taken, and then the closer of
        /// those two axes wins. Ties favour left, top and the x axis.
        /// </summary>
        public GuidelineAdorner FindNearestGuideline(double left, double top, double right, double bottom, out GuidelineSnapDirection snapDirection, out double distance)
        {
            GuidelineAdorner nearestGuideline = null;
            double leftDistance = double.MaxValue;
            double rightDistance = double.MaxValue;
            double topDistance = double.MaxValue;
            double bottomDistance = double.MaxValue;

            snapDirection = GuidelineSnapDirection.Left;
            distance = double.MaxValue;

            GuidelineAdorner leftGuideline = FindNearestLeftVerticalGuideline(left);
            if (leftGuideline != null)
                leftDistance = Math.Abs(left - leftGuideline.ReferencePosition);

            GuidelineAdorner rightGuideline = FindNearestRightVerticalGuideline(right);
            if (rightGuideline != null)
                rightDistance = Math.Abs(right - rightGuideline.ReferencePosition);

            bool horizontalIsLeft = (leftDistance <= rightDistance);

            GuidelineAdorner topGuideline = FindNearestTopHorizontalGuideline(top);
            if (topGuideline != null)
                topDistance = Math.Abs(top - topGuideline.ReferencePosition);

            GuidelineAdorner bottomGuideline = FindNearestBottomHorizontalGuideline(bottom);
            if (bottomGuideline != null)
                bottomDistance = Math.Abs(bottom - bottomGuideline.ReferencePosition);

            bool verticalIsTop = (topDistance <= bottomDistance);

            double xDistance = horizontalIsLeft ? leftDistance : rightDistance;
            double yDistance = verticalIsTop ? topDistance : bottomDistance;

            // Example: for a box from 12 to 62 across with vertical guidelines at 10 and 70,
            // leftDistance is 2 and rightDistance is 8, so left wins. With no horizontal
            // guidelines, yDistance stays MaxValue, and the result is the guideline at 10 with
            // direction Left and distance 2.
            bool isX = (xDistance <= yDistance);

            if (isX)
            {
                if (horizontalIsLeft)
                {
                    // A distance still at its MaxValue start means that side had no guideline. In
                    // that case the call returns null, with direction Left and distance MaxValue.
                    if (!EqualDoubles(leftDistance, Double.MaxValue))
                    {
                        nearestGuideline = leftGuideline;
                        snapDirection = GuidelineSnapDirection.Left;
                        distance = leftDistance;
                    }
                }
                else
                {
                    if (!EqualDoubles(rightDistance, Double.MaxValue))
                    {
                        nearestGuideline = rightGuideline;
                        snapDirection = GuidelineSnapDirection.Right;
                        distance = rightDistance;
                    }
                }
            }
            else
            {
                if (verticalIsTop)
                {
                    if (!EqualDoubles(topDistance, Double.MaxValue))
                    {
                        nearestGuideline = topGuideline;
                        snapDirection = GuidelineSnapDirection.Top;
                        distance = topDistance;
                    }
                }
                else
                {
                    if (!EqualDoubles(bottomDistance, Double.MaxValue))
                    {
                        nearestGuideline = bottomGuideline;
                        snapDirection = GuidelineSnapDirection.Bottom;
                        distance = bottomDistance;
                    }
                }
            }
            return nearestGuideline;
        }

        /// <summary>
        /// Any property change on a guideline re-sorts its list, not only a move. Sorting the whole
        /// list keeps the order the searches need.
        /// </summary>
        protected void GuidelineReferencePositionChanged(object sender, PropertyChangedEventArgs e)
        {
            GuidelineAdorner guideline = sender as GuidelineAdorner;
            if (guideline != null)
            {
                if (guideline.Orientation == GuidelineOrientation.Vertical)
                    _verticalGuidelines.Sort(_guidelineComparer);
                else
                    _horizontalGuidelines.Sort(_guidelineComparer);
            }
        }

        /// <summary>
        /// Unsubscribes each guideline before dropping it, so cleared guidelines no longer re-sort
        /// this set.
        /// </summary>
        public void ClearAllGuidelines()
        {
            if (this.HasHorizontalGuidelines)
            {
                _horizontalGuidelines.ForEach(g => g.PropertyChanged -= GuidelineReferencePositionChanged);
                _horizontalGuidelines.Clear();
            }
            if (this.HasVerticalGuidelines)
            {
                _verticalGuidelines.ForEach(g => g.PropertyChanged -= GuidelineReferencePositionChanged);
                _verticalGuidelines.Clear();
            }
        }
        internal class GuidelineComparer : IComparer<GuidelineAdorner>
        {
            /// <summary>
            /// Nulls sort first. Positions equal within EqualDoubles' 0.1% tolerance compare as 0,
            /// so their relative order after a sort is not fixed.
            /// </summary>
            public int Compare(GuidelineAdorner x, GuidelineAdorner y)
            {
                if (x == null)
                {
                    if (y == null)
                        return 0;

                    return -1;
                }
                else
                {
                    if (y == null)
                        return 1;
                    if (GuidelineSet.EqualDoubles(x.ReferencePosition, y.ReferencePosition))
                        return 0;
                    if (x.ReferencePosition < y.ReferencePosition)
                        return -1;
                    return 1;
                }
            }
        }

    }
}

/*
 * Turns property-panel requests into edits on the surface's Document, and each public method
 * returns true only when it changed something and CommitHistoryEdit reported success. Nearly every
 * setter runs the same steps. It rejects a missing Document or a PrimaryObject that is absent or
 * of the wrong type, and geometry setters also reject a locked one. It then clamps or normalizes
 * the input, returns false when nothing would change, takes CaptureHistorySnapshot before any
 * write, writes the fields, and commits with a readable message. Geometry setters keep objects
 * inside the Layout template. The private corner helpers treat CornerRadius as both the top-left
 * value and the shared value.
 */
using System;
using System.Linq;

using TalviRen.App.Editing;
using TalviRen.Core.Documents;
using TalviRen.Core.Models;

namespace TalviRen.App.Views.Controls
{
    public partial class DesignSurfaceControl
    {
        /// <summary>
        /// Breaks every group that has at least one selected member, including members that are not
        /// selected themselves. FocusDesigner runs on every exit path, so focus returns to the
        /// surface whether or not anything was ungrouped.
        /// </summary>
        public bool UngroupSelection()
        {
            // Any inline text edit is closed before CanUngroupSelection and the selection are
            // examined.
            CompleteInlineTextEditing(true, true);
            if (!CanUngroupSelection() || Document is null)
            {
                FocusDesigner();
                return false;
            }

            // Collects distinct group ids from the selection, and selected objects without a group
            // contribute nothing. Example: selecting two members of group A and one of group B
            // yields [A, B].
            var selectedGroupIds = _selectedObjects
                .Where(labelObject => labelObject.GroupId.HasValue)
                .Select(labelObject => labelObject.GroupId!.Value)
                .Distinct()
                .ToArray();

            // Scans the whole document, not just the selection, so picking one member of a
            // three-object group clears GroupId on all three.
            var objectsToUngroup = Document.Objects
                .Where(labelObject => labelObject.GroupId.HasValue && selectedGroupIds.Contains(labelObject.GroupId.Value))
                .ToArray();
            // Covers the case where no document object carries any of the collected ids.
            if (objectsToUngroup.Length == 0)
            {
                FocusDesigner();
                return false;
            }

            // The snapshot must be taken before the GroupId writes so that the commit has the
            // grouped state to compare against.
            var before = CaptureHistorySnapshot();
            foreach (var labelObject in objectsToUngroup)
            {
                labelObject.GroupId = null;
            }

            // Visuals and listeners are refreshed before committing, since the selected objects'
            // GroupId values just changed even though the selected set did not.
            RefreshSelectionVisuals();
            RaiseSelectionChanged();

            // The wording depends on the number of groups: one group of three reads "Group
            // ungrouped into 3 objects.", while two groups totalling five read "2 groups ungrouped
            // into 5 objects.".
            var committed = CommitHistoryEdit(
                before,
                selectedGroupIds.Length == 1
                    ? $"Group ungrouped into {objectsToUngroup.Length} objects."
                    : $"{selectedGroupIds.Length} groups ungrouped into {objectsToUngroup.Length} objects.");
            FocusDesigner();
            return committed;
        }

        /// <summary>
        /// There is no lock check, so locked objects can still be renamed. Input is trimmed, and
        /// null, blank input or a name equal to the current one returns false.
        /// </summary>
        public bool SetPrimaryObjectName(string name)
        {
            if (Document is null || PrimaryObject is null)
            {
                return false;
            }

            var normalizedName = name?.Trim() ?? string.Empty;
            // The comparison is ordinal, so a change of case only, such as "Box" to "box", counts
            // as a rename.
            if (string.IsNullOrWhiteSpace(normalizedName) ||
                string.Equals(PrimaryObject.Name, normalizedName, StringComparison.Ordinal))
            {
                return false;
            }

            // The old name is read before the write so the history message can show both names.
            var targetObject = PrimaryObject;
            var oldName = targetObject.Name;
            var before = CaptureHistorySnapshot();

            targetObject.Name = normalizedName;
            return CommitHistoryEdit(before, $"{oldName} renamed to {normalizedName}.");
        }

        /// <summary>
        /// Clamps X so the right edge stays within TemplateWidth. Example: with a 100 mm template
        /// and a 30 mm wide object, a value of 80 gives X 70 and a value of -5 gives X 0.
        /// </summary>
        public bool SetPrimaryObjectX(double value)
        {
            if (Document is null || PrimaryObject is null || PrimaryObject.IsLocked)
            {
                return false;
            }

            var targetObject = PrimaryObject;
            // Math.Max(0, ...) keeps the upper bound non-negative when the object is wider than
            // the template, because Math.Clamp throws if max is below min; in that case X pins to
            // 0.
            var clampedValue = Math.Clamp(value, 0, Math.Max(0, Document.Layout.TemplateWidth - targetObject.Width));
            // A clamped value equal to the current X, such as typing 80 again after it was clamped
            // to 70, records nothing.
            if (AreEqual(targetObject.X, clampedValue))
            {
                return false;
            }

            var before = CaptureHistorySnapshot();
            targetObject.X = clampedValue;
            return CommitHistoryEdit(before, $"{targetObject.Name} X changed to {clampedValue:0.###} mm.");
        }

        /// <summary>
        /// Vertical counterpart of SetPrimaryObjectX: Y is clamped to the range 0 to TemplateHeight
        /// minus Height, with the same non-negative upper bound.
        /// </summary>
        public bool SetPrimaryObjectY(double value)
        {
            if (Document is null || PrimaryObject is null || PrimaryObject.IsLocked)
            {
                return false;
            }

            var targetObject = PrimaryObject;
            var clampedValue = Math.Clamp(value, 0, Math.Max(0, Document.Layout.TemplateHeight - targetObject.Height));
            if (AreEqual(targetObject.Y, clampedValue))
            {
                return false;
            }

            var before = CaptureHistorySnapshot();
            targetObject.Y = clampedValue;
            return CommitHistoryEdit(before, $"{targetObject.Name} Y changed to {clampedValue:0.###} mm.");
        }

        /// <summary>
        /// Clamps width to 1..TemplateWidth, then re-fits X and, for rectangles, the corner radius
        /// around the new width. It commits if any one of width, X or radius differs from the
        /// current value.
        /// </summary>
        public bool SetPrimaryObjectWidth(double value)
        {
            if (Document is null || PrimaryObject is null || PrimaryObject.IsLocked)
            {
                return false;
            }

            var targetObject = PrimaryObject;
            // The lower bound is Math.Min(1, TemplateWidth), so a template narrower than 1 mm
            // cannot push min above max.
            var clampedWidth = Math.Clamp(
                value,
                Math.Min(1, Document.Layout.TemplateWidth),
                Document.Layout.TemplateWidth);
            // X is pulled left when the new width would overhang the right edge. Example: with a
            // 50 mm template, X 40 and a new width of 20, X becomes 30.
            var clampedX = Math.Clamp(targetObject.X, 0, Math.Max(0, Document.Layout.TemplateWidth - clampedWidth));
            // The corner radius may not exceed half the shorter side. Example: height 8, radius 5
            // and new width 20 give min(5, 8/2) = 4. The 0 computed for non-rectangles is never
            // written.
            var clampedCornerRadius = targetObject is RectangleObject rectangleForWidth
                ? Math.Min(rectangleForWidth.CornerRadius, Math.Min(clampedWidth, targetObject.Height) / 2)
                : 0;
            // A radius that has to shrink forces a commit even when width and X are already equal.
            var cornerRadiusChanged = targetObject is RectangleObject rectangleForWidthComparison &&
                                      !AreEqual(rectangleForWidthComparison.CornerRadius, clampedCornerRadius);
            if (AreEqual(targetObject.Width, clampedWidth) && AreEqual(targetObject.X, clampedX) && !cornerRadiusChanged)
            {
                return false;
            }

            var before = CaptureHistorySnapshot();
            targetObject.Width = clampedWidth;
            targetObject.X = clampedX;
            if (targetObject is RectangleObject rectangleForWidthChange)
            {
                rectangleForWidthChange.CornerRadius = clampedCornerRadius;
            }

            // ApplyGrowHeightToFit runs after the new width is written and before the commit, so
            // whatever it changes belongs to the same history entry.
            if (targetObject is TextObject textObjectForWidthChange)
            {
                ApplyGrowHeightToFit(textObjectForWidthChange);
            }

            return CommitHistoryEdit(before, $"{targetObject.Name} width changed to {clampedWidth:0.###} mm.");
        }

        /// <summary>
        /// Mirrors SetPrimaryObjectWidth on the vertical axis. Height is clamped to min(1,
        /// TemplateHeight)..TemplateHeight, Y is pulled up to keep the bottom edge inside, and a
        /// rectangle's radius is capped at half of min(Width, new height).
        /// </summary>
        public bool SetPrimaryObjectHeight(double value)
        {
            if (Document is null || PrimaryObject is null || PrimaryObject.IsLocked)
            {
                return false;
            }

            var targetObject = PrimaryObject;
            var clampedHeight = Math.Clamp(
                value,
                Math.Min(1, Document.Layout.TemplateHeight),
                Document.Layout.TemplateHeight);
            // Example: with a 30 mm template, Y 25 and a new height of 10, Y becomes 20.
            var clampedY = Math.Clamp(targetObject.Y, 0, Math.Max(0, Document.Layout.TemplateHeight - clampedHeight));
            var clampedCornerRadius = targetObject is RectangleObject rectangleForHeight
                ? Math.Min(rectangleForHeight.CornerRadius, Math.Min(targetObject.Width, clampedHeight) / 2)
                : 0;
            var cornerRadiusChanged = targetObject is RectangleObject rectangleForHeightComparison &&
                                      !AreEqual(rectangleForHeightComparison.CornerRadius, clampedCornerRadius);
            if (AreEqual(targetObject.Height, clampedHeight) && AreEqual(targetObject.Y, clampedY) && !cornerRadiusChanged)
            {
                return false;
            }

            var before = CaptureHistorySnapshot();
            targetObject.Height = clampedHeight;
            targetObject.Y = clampedY;
            if (targetObject is RectangleObject rectangleForHeightChange)
            {
                rectangleForHeightChange.CornerRadius = clampedCornerRadius;
            }

            // Text objects also go through ApplyGrowHeightToFit here, after Height and Y have been
            // written.
            if (targetObject is TextObject textObjectForHeightChange)
            {
                ApplyGrowHeightToFit(textObjectForHeightChange);
            }

            return CommitHistoryEdit(before, $"{targetObject.Name} height changed to {clampedHeight:0.###} mm.");
        }

        /// <summary>
        /// Rotates about the object's centre and keeps Width and Height as the on-screen extents,
        /// so an odd number of quarter turns swaps them. The rotation is refused when the swapped
        /// box would not fit the template.
        /// </summary>
        public bool SetPrimaryObjectRotation(double rotation)
        {
            if (Document is null || PrimaryObject is null || PrimaryObject.IsLocked)
            {
                return false;
            }

            var targetObject = PrimaryObject;
            var oldRotation = NormalizeRightAngle(targetObject.Rotation);
            var newRotation = NormalizeRightAngle(rotation);
            // Reduces the quarter-turn difference to 0..3, where the +4 and the second % 4 handle
            // negative differences. Example: from 270 to 0, round(-3) % 4 = -3, plus 4 gives 1,
            // and % 4 leaves 1 step, so the extents swap.
            var visibleDeltaSteps = ((int)Math.Round((newRotation - oldRotation) / 90) % 4 + 4) % 4;
            var swapsExtents = visibleDeltaSteps % 2 == 1;
            var visibleWidth = swapsExtents ? targetObject.Height : targetObject.Width;
            var visibleHeight = swapsExtents ? targetObject.Width : targetObject.Height;
            // The 0.0001 slack lets an exact fit pass despite rounding. Example: a 40 × 20 object
            // on a 50 × 30 template turned 90° would be 20 × 40, and since 40 exceeds 30 the
            // rotation is refused.
            if (visibleWidth > Document.Layout.TemplateWidth + 0.0001 ||
                visibleHeight > Document.Layout.TemplateHeight + 0.0001)
            {
                return false;
            }

            // With no swap, the call commits only if the angle itself changes, so a half turn
            // still goes through.
            if (!swapsExtents && AreEqual(targetObject.Rotation, newRotation))
            {
                return false;
            }

            // Keeps the centre so the object turns in place. Example: X 10, Y 20 and 40 × 10
            // turned 90° give centre (30, 25) and a 10 × 40 box at X 25, Y 5, which is then
            // clamped into the template.
            var visibleCenterX = targetObject.X + targetObject.Width / 2.0;
            var visibleCenterY = targetObject.Y + targetObject.Height / 2.0;
            var x = Math.Clamp(visibleCenterX - visibleWidth / 2.0, 0, Math.Max(0, Document.Layout.TemplateWidth - visibleWidth));
            var y = Math.Clamp(visibleCenterY - visibleHeight / 2.0, 0, Math.Max(0, Document.Layout.TemplateHeight - visibleHeight));

            // All five fields are written after one snapshot, so a single undo restores position,
            // extents and angle together.
            var before = CaptureHistorySnapshot();
            targetObject.X = x;
            targetObject.Y = y;
            targetObject.Width = visibleWidth;
            targetObject.Height = visibleHeight;
            targetObject.Rotation = newRotation;

            if (targetObject is TextObject textObjectForRotationChange)
            {
                ApplyGrowHeightToFit(textObjectForRotationChange);
            }

            return CommitHistoryEdit(before, $"{targetObject.Name} rotation changed to {newRotation:0}°.");
        }

        /// <summary>
        /// There is no lock guard here, because this method is what clears the lock. A request that
        /// matches the current state returns false.
        /// </summary>
        public bool SetPrimaryObjectLocked(bool isLocked)
        {
            if (Document is null || PrimaryObject is null || PrimaryObject.IsLocked == isLocked)
            {
                return false;
            }

            var targetObject = PrimaryObject;
            var before = CaptureHistorySnapshot();
            targetObject.IsLocked = isLocked;

            // Only unlocking triggers ApplyGrowHeightToFit, and it runs after IsLocked has been
            // cleared.
            if (!isLocked && targetObject is TextObject textObjectForUnlock)
            {
                ApplyGrowHeightToFit(textObjectForUnlock);
            }

            // Selection visuals are refreshed because IsLocked on the selected object has just
            // changed.
            RefreshSelectionVisuals();
            return CommitHistoryEdit(before, $"{targetObject.Name} {(isLocked ? "locked" : "unlocked")}.");
        }

        /// <summary>
        /// Visibility can be toggled on locked objects, and only an actual change is committed.
        /// </summary>
        public bool SetPrimaryObjectVisible(bool isVisible)
        {
            if (Document is null || PrimaryObject is null || PrimaryObject.IsVisible == isVisible)
            {
                return false;
            }

            var targetObject = PrimaryObject;
            var before = CaptureHistorySnapshot();
            targetObject.IsVisible = isVisible;
            return CommitHistoryEdit(before, $"{targetObject.Name} {(isVisible ? "shown" : "hidden")}.");
        }

        /// <summary>
        /// The colour text is stored exactly as given, without parsing. Blank text is rejected, and
        /// the case-insensitive check makes setting "#ff0000" over "#FF0000" return false.
        /// </summary>
        public bool SetPrimaryRectangleFillColor(string colorText)
        {
            if (Document is null || PrimaryObject is not RectangleObject rectangleObject ||
                string.IsNullOrWhiteSpace(colorText) ||
                string.Equals(rectangleObject.FillColor, colorText, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var before = CaptureHistorySnapshot();
            rectangleObject.FillColor = colorText;
            return CommitHistoryEdit(before, $"{rectangleObject.Name} fill color changed.");
        }

        /// <summary>
        /// Same rules as the fill colour: blank text is rejected, the sameness check ignores case,
        /// and the text is stored as given.
        /// </summary>
        public bool SetPrimaryRectangleStrokeColor(string colorText)
        {
            if (Document is null || PrimaryObject is not RectangleObject rectangleObject ||
                string.IsNullOrWhiteSpace(colorText) ||
                string.Equals(rectangleObject.StrokeColor, colorText, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var before = CaptureHistorySnapshot();
            rectangleObject.StrokeColor = colorText;
            return CommitHistoryEdit(before, $"{rectangleObject.Name} stroke color changed.");
        }

        /// <summary>
        /// Thickness has a floor of 0 and no ceiling, so -2 becomes 0, and setting 0 when it is
        /// already 0 returns false.
        /// </summary>
        public bool SetPrimaryRectangleStrokeThickness(double value)
        {
            if (Document is null || PrimaryObject is not RectangleObject rectangleObject)
            {
                return false;
            }

            var clampedValue = Math.Max(0, value);
            if (AreEqual(rectangleObject.StrokeThickness, clampedValue))
            {
                return false;
            }

            var before = CaptureHistorySnapshot();
            rectangleObject.StrokeThickness = clampedValue;
            return CommitHistoryEdit(before, $"{rectangleObject.Name} stroke thickness changed to {clampedValue:0.###} mm.");
        }

        /// <summary>
        /// The one-argument form targets the top-left corner, which is also the shared radius when
        /// individual radii are off.
        /// </summary>
        public bool SetPrimaryRectangleCornerRadius(double value)
        {
            return SetPrimaryRectangleCornerRadius(RectangleCorner.TopLeft, value);
        }

        /// <summary>
        /// Sets one corner's radius, capped at half the rectangle's shorter side. While individual
        /// radii are off, only TopLeft is accepted and it stands for all four corners.
        /// </summary>
        public bool SetPrimaryRectangleCornerRadius(RectangleCorner corner, double value)
        {
            if (Document is null || PrimaryObject is not RectangleObject rectangleObject)
            {
                return false;
            }

            if (!rectangleObject.UseIndividualCornerRadii && corner != RectangleCorner.TopLeft)
            {
                return false;
            }

            // Example: a 20 × 8 rectangle caps every radius at 4, so a request of 6 becomes 4.
            var clampedValue = ClampRectangleCornerRadius(rectangleObject, value);
            var oldCornerValue = GetRectangleCornerRadius(rectangleObject, corner);
            // In synchronized mode a top-left request can still proceed when CornerRadius already
            // equals it, as long as the stored per-corner fields do not all hold that value.
            var canRepairSynchronizedCorners = !rectangleObject.UseIndividualCornerRadii &&
                                               corner == RectangleCorner.TopLeft;
            if (AreEqual(oldCornerValue, clampedValue) &&
                (!canRepairSynchronizedCorners || RectangleCornerValuesAreSynchronized(rectangleObject, clampedValue)))
            {
                return false;
            }

            var before = CaptureHistorySnapshot();
            SetRectangleCornerRadius(rectangleObject, corner, clampedValue);
            if (canRepairSynchronizedCorners)
            {
                rectangleObject.CornerRadiusTopRight = clampedValue;
                rectangleObject.CornerRadiusBottomRight = clampedValue;
                rectangleObject.CornerRadiusBottomLeft = clampedValue;
            }
            // UpdateDesignItem runs between the snapshot and the commit, so whatever it changes
            // falls within this history entry.
            UpdateDesignItem(rectangleObject, refreshObjectVisual: true);
            // An unknown enum value falls back to the generic word "corner".
            var cornerLabel = corner switch
            {
                RectangleCorner.TopLeft => "top-left",
                RectangleCorner.TopRight => "top-right",
                RectangleCorner.BottomRight => "bottom-right",
                RectangleCorner.BottomLeft => "bottom-left",
                _ => "corner"
            };
            // The synchronized wording is chosen whenever the top-left corner is edited while
            // individual radii are off.
            return CommitHistoryEdit(
                before,
                canRepairSynchronizedCorners
                    ? $"{rectangleObject.Name} four corners synchronized to {clampedValue:0.###} mm."
                    : $"{rectangleObject.Name} {cornerLabel} corner radius changed to {clampedValue:0.###} mm.");
        }

        /// <summary>
        /// Switching on copies the shared radius into the other three corners so all four start
        /// equal. Switching off only clears the flag and leaves the per-corner fields as they were.
        /// </summary>
        public bool SetPrimaryRectangleUseIndividualCornerRadii(bool useIndividualCornerRadii)
        {
            if (Document is null || PrimaryObject is not RectangleObject rectangleObject ||
                rectangleObject.UseIndividualCornerRadii == useIndividualCornerRadii)
            {
                return false;
            }

            var before = CaptureHistorySnapshot();
            if (useIndividualCornerRadii)
            {
                // The copied value is capped against the current size. Example: a 20 × 8 rectangle
                // with CornerRadius 5 gets 4 in the other three corners, while CornerRadius itself
                // stays 5.
                var clampedValue = ClampRectangleCornerRadius(rectangleObject, rectangleObject.CornerRadius);
                rectangleObject.CornerRadiusTopRight = clampedValue;
                rectangleObject.CornerRadiusBottomRight = clampedValue;
                rectangleObject.CornerRadiusBottomLeft = clampedValue;
                rectangleObject.UseIndividualCornerRadii = true;
            }
            else
            {
                // The message then reports CornerRadius, which GetRectangleCornerRadius returns
                // for every corner from now on.
                rectangleObject.UseIndividualCornerRadii = false;
            }

            UpdateDesignItem(rectangleObject, refreshObjectVisual: true);
            return CommitHistoryEdit(
                before,
                useIndividualCornerRadii
                    ? $"{rectangleObject.Name} switched to independent corner rounding."
                    : $"{rectangleObject.Name} synchronized all corners to {rectangleObject.CornerRadius:0.###} mm.");
        }

        /// <summary>
        /// The allowed range runs from 0 to half the shorter side. Example: for 30 × 12 the range
        /// is 0..6, so -1 gives 0 and 9 gives 6.
        /// </summary>
        private static double ClampRectangleCornerRadius(RectangleObject rectangleObject, double value)
        {
            return Math.Clamp(value, 0, Math.Min(rectangleObject.Width, rectangleObject.Height) / 2);
        }

        /// <summary>
        /// Returns a corner's effective radius. With individual radii off, every corner reports
        /// CornerRadius and the per-corner fields are ignored.
        /// </summary>
        private static double GetRectangleCornerRadius(RectangleObject rectangleObject, RectangleCorner corner)
        {
            return corner switch
            {
                RectangleCorner.TopLeft => rectangleObject.CornerRadius,
                RectangleCorner.TopRight => rectangleObject.UseIndividualCornerRadii
                    ? rectangleObject.CornerRadiusTopRight
                    : rectangleObject.CornerRadius,
                RectangleCorner.BottomRight => rectangleObject.UseIndividualCornerRadii
                    ? rectangleObject.CornerRadiusBottomRight
                    : rectangleObject.CornerRadius,
                RectangleCorner.BottomLeft => rectangleObject.UseIndividualCornerRadii
                    ? rectangleObject.CornerRadiusBottomLeft
                    : rectangleObject.CornerRadius,
                _ => rectangleObject.CornerRadius
            };
        }

        /// <summary>
        /// TopLeft always writes CornerRadius. The other corners write only when individual radii
        /// are on; otherwise the call changes nothing.
        /// </summary>
        private static void SetRectangleCornerRadius(RectangleObject rectangleObject, RectangleCorner corner, double value)
        {
            switch (corner)
            {
                case RectangleCorner.TopLeft:
                    rectangleObject.CornerRadius = value;
                    break;
                case RectangleCorner.TopRight when rectangleObject.UseIndividualCornerRadii:
                    rectangleObject.CornerRadiusTopRight = value;
                    break;
                case RectangleCorner.BottomRight when rectangleObject.UseIndividualCornerRadii:
                    rectangleObject.CornerRadiusBottomRight = value;
                    break;
                case RectangleCorner.BottomLeft when rectangleObject.UseIndividualCornerRadii:
                    rectangleObject.CornerRadiusBottomLeft = value;
                    break;
            }
        }

        /// <summary>
        /// Returns true only when all four stored fields equal the value, including the per-corner
        /// fields that synchronized mode ignores.
        /// </summary>
        private static bool RectangleCornerValuesAreSynchronized(RectangleObject rectangleObject, double value)
        {
            return AreEqual(rectangleObject.CornerRadius, value) &&
                   AreEqual(rectangleObject.CornerRadiusTopRight, value) &&
                   AreEqual(rectangleObject.CornerRadiusBottomRight, value) &&
                   AreEqual(rectangleObject.CornerRadiusBottomLeft, value);
        }

        /// <summary>
        /// Ellipse fill follows the rectangle colour rules: blank text is rejected, the sameness
        /// check ignores case, and the text is stored as given.
        /// </summary>
        public bool SetPrimaryEllipseFillColor(string colorText)
        {
            if (Document is null || PrimaryObject is not EllipseObject ellipseObject ||
                string.IsNullOrWhiteSpace(colorText) ||
                string.Equals(ellipseObject.FillColor, colorText, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var before = CaptureHistorySnapshot();
            ellipseObject.FillColor = colorText;
            return CommitHistoryEdit(before, $"{ellipseObject.Name} fill color changed.");
        }

        /// <summary>
        /// A blank colour, or one equal to the current colour ignoring case, returns false.
        /// </summary>
        public bool SetPrimaryEllipseStrokeColor(string colorText)
        {
            if (Document is null || PrimaryObject is not EllipseObject ellipseObject ||
                string.IsNullOrWhiteSpace(colorText) ||
                string.Equals(ellipseObject.StrokeColor, colorText, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var before = CaptureHistorySnapshot();
            ellipseObject.StrokeColor = colorText;
            return CommitHistoryEdit(before, $"{ellipseObject.Name} stroke color changed.");
        }

        /// <summary>
        /// As for rectangles, the floor is 0 and there is no ceiling.
        /// </summary>
        public bool SetPrimaryEllipseStrokeThickness(double value)
        {
            if (Document is null || PrimaryObject is not EllipseObject ellipseObject)
            {
                return false;
            }

            var clampedValue = Math.Max(0, value);
            if (AreEqual(ellipseObject.StrokeThickness, clampedValue))
            {
                return false;
            }

            var before = CaptureHistorySnapshot();
            ellipseObject.StrokeThickness = clampedValue;
            return CommitHistoryEdit(before, $"{ellipseObject.Name} stroke thickness changed to {clampedValue:0.###} mm.");
        }

        /// <summary>
        /// Enum equality decides whether anything changes, and the message prints the enum name.
        /// </summary>
        public bool SetPrimaryEllipseLineStyle(LabelLineStyle lineStyle)
        {
            if (Document is null || PrimaryObject is not EllipseObject ellipseObject ||
                ellipseObject.LineStyle == lineStyle)
            {
                return false;
            }

            var before = CaptureHistorySnapshot();
            ellipseObject.LineStyle = lineStyle;
            return CommitHistoryEdit(before, $"{ellipseObject.Name} outline style changed to {lineStyle}.");
        }
        /// <summary>
        /// Replaces the image data and its metadata in one history entry. Only blank data is
        /// refused, and the data string is not decoded here. Null names become empty, negative
        /// pixel sizes become 0, and DPI values are stored as given.
        /// </summary>
        public bool SetPrimaryImageSource(string fileName, string mimeType, string dataBase64, int pixelWidth, int pixelHeight, double dpiX, double dpiY)
        {
            if (Document is null || PrimaryObject is not ImageObject imageObject || string.IsNullOrWhiteSpace(dataBase64))
            {
                return false;
            }

            var before = CaptureHistorySnapshot();
            imageObject.FileName = fileName ?? string.Empty;
            imageObject.MimeType = mimeType ?? string.Empty;
            imageObject.PixelWidth = Math.Max(0, pixelWidth);
            imageObject.PixelHeight = Math.Max(0, pixelHeight);
            imageObject.DpiX = dpiX;
            imageObject.DpiY = dpiY;
            imageObject.ImageDataBase64 = dataBase64;

            return CommitHistoryEdit(before, $"{imageObject.Name} image changed.");
        }

        /// <summary>
        /// Clears the data and metadata and resets both DPI axes to DipsPerInch, while position,
        /// size and content mode stay as they are. An image with no data returns false.
        /// </summary>
        public bool RemovePrimaryImageSource()
        {
            if (Document is null || PrimaryObject is not ImageObject imageObject || !imageObject.HasImageData)
            {
                return false;
            }

            var before = CaptureHistorySnapshot();
            imageObject.FileName = string.Empty;
            imageObject.MimeType = string.Empty;
            imageObject.ImageDataBase64 = string.Empty;
            imageObject.PixelWidth = 0;
            imageObject.PixelHeight = 0;
            imageObject.DpiX = DipsPerInch;
            imageObject.DpiY = DipsPerInch;
            return CommitHistoryEdit(before, $"{imageObject.Name} image removed.");
        }

        /// <summary>
        /// Only a different mode is committed, and its enum name appears in the message.
        /// </summary>
        public bool SetPrimaryImageContentMode(ImageContentMode contentMode)
        {
            if (Document is null || PrimaryObject is not ImageObject imageObject || imageObject.ContentMode == contentMode)
            {
                return false;
            }

            var before = CaptureHistorySnapshot();
            imageObject.ContentMode = contentMode;
            return CommitHistoryEdit(before, $"{imageObject.Name} content mode changed to {contentMode}.");
        }

        /// <summary>
        /// Sizes the image to its source's physical size in millimetres, shrinking it uniformly
        /// when needed to fit the template. It keeps the centre and switches to Stretch with the
        /// aspect ratio locked.
        /// </summary>
        public bool ResizePrimaryImageToOriginalSize()
        {
            if (Document is null || PrimaryObject is not ImageObject imageObject || imageObject.IsLocked || !imageObject.HasImageData)
            {
                return false;
            }

            var originalWidth = imageObject.SourcePhysicalWidthMm;
            var originalHeight = imageObject.SourcePhysicalHeightMm;
            // With no positive physical size, there is nothing to size to.
            if (originalWidth <= 0 || originalHeight <= 0)
            {
                return false;
            }

            var normalizedRotation = NormalizeRightAngle(imageObject.Rotation);
            // Under a 90 or 270 turn the source's width lies along the vertical, so the visible
            // extents swap.
            var swapsExtents = normalizedRotation == 90 || normalizedRotation == 270;
            var visibleOriginalWidth = swapsExtents ? originalHeight : originalWidth;
            var visibleOriginalHeight = swapsExtents ? originalWidth : originalHeight;
            var maximumWidth = Math.Max(0, Document.Layout.TemplateWidth);
            var maximumHeight = Math.Max(0, Document.Layout.TemplateHeight);
            // The scale is capped at 1, so images are shrunk to fit but never enlarged. Example: a
            // 100 × 50 template and a 200 × 40 mm source give min(100/200, 50/40) = 0.5, rendered
            // as 100 × 20. The 0.0001 floor keeps the divisors non-zero.
            var scale = Math.Min(
                1.0,
                Math.Min(
                    maximumWidth / Math.Max(0.0001, visibleOriginalWidth),
                    maximumHeight / Math.Max(0.0001, visibleOriginalHeight)));
            var renderedWidth = visibleOriginalWidth * scale;
            var renderedHeight = visibleOriginalHeight * scale;
            var visibleCenterX = imageObject.X + imageObject.Width / 2.0;
            var visibleCenterY = imageObject.Y + imageObject.Height / 2.0;
            // The centre is kept, then the box is clamped inside the template, as in the rotation
            // setter.
            var newX = Math.Clamp(visibleCenterX - renderedWidth / 2.0, 0, Math.Max(0, maximumWidth - renderedWidth));
            var newY = Math.Clamp(visibleCenterY - renderedHeight / 2.0, 0, Math.Max(0, maximumHeight - renderedHeight));

            // Counting as already done also requires Stretch and the aspect lock, so an image at
            // the right size but in another mode still commits to switch mode.
            var alreadyUsesOriginalPhysicalSize = AreEqual(imageObject.X, newX) &&
                                                  AreEqual(imageObject.Y, newY) &&
                                                  AreEqual(imageObject.Width, renderedWidth) &&
                                                  AreEqual(imageObject.Height, renderedHeight) &&
                                                  imageObject.ContentMode == ImageContentMode.Stretch &&
                                                  imageObject.LockAspectRatio;
            if (alreadyUsesOriginalPhysicalSize)
            {
                return false;
            }

            var before = CaptureHistorySnapshot();
            imageObject.X = newX;
            imageObject.Y = newY;
            imageObject.Width = renderedWidth;
            imageObject.Height = renderedHeight;
            imageObject.ContentMode = ImageContentMode.Stretch;
            imageObject.LockAspectRatio = true;
            // A scale below 0.9999 means the image was shrunk, which the message says.
            return CommitHistoryEdit(
                before,
                scale < 0.9999
                    ? $"{imageObject.Name} set to original size and fitted to the template."
                    : $"{imageObject.Name} set to original physical size.");
        }

        /// <summary>
        /// A request that matches the current state returns false.
        /// </summary>
        public bool SetPrimaryImageLockAspectRatio(bool lockAspectRatio)
        {
            if (Document is null || PrimaryObject is not ImageObject imageObject || imageObject.LockAspectRatio == lockAspectRatio)
            {
                return false;
            }

            var before = CaptureHistorySnapshot();
            imageObject.LockAspectRatio = lockAspectRatio;
            return CommitHistoryEdit(before, $"{imageObject.Name} aspect ratio lock {(lockAspectRatio ? "enabled" : "disabled")}.");
        }

        /// <summary>
        /// Input is a percentage stored as a fraction from 0 to 1: 150 becomes 1.0, 35 becomes 0.35
        /// and -10 becomes 0.
        /// </summary>
        public bool SetPrimaryImageOpacityPercent(double value)
        {
            if (Document is null || PrimaryObject is not ImageObject imageObject)
            {
                return false;
            }

            var normalized = Math.Clamp(value, 0, 100) / 100;
            if (AreEqual(imageObject.Opacity, normalized))
            {
                return false;
            }

            var before = CaptureHistorySnapshot();
            imageObject.Opacity = normalized;
            // The message converts back to a percentage with one decimal, so 0.355 shows as 35.5%.
            return CommitHistoryEdit(before, $"{imageObject.Name} opacity changed to {normalized * 100:0.#}%.");
        }

        /// <summary>
        /// Line colour uses the same blank-text and case-insensitive sameness rules as the shape
        /// colours.
        /// </summary>
        public bool SetPrimaryLineStrokeColor(string colorText)
        {
            if (Document is null || PrimaryObject is not LineObject lineObject ||
                string.IsNullOrWhiteSpace(colorText) ||
                string.Equals(lineObject.StrokeColor, colorText, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var before = CaptureHistorySnapshot();
            lineObject.StrokeColor = colorText;
            return CommitHistoryEdit(before, $"{lineObject.Name} line color changed.");
        }

        public bool SetPrimaryLineStrokeThickness(double value)
        {
            if (Document is null || PrimaryObject is not LineObject lineObject)
            {
                return false;
            }

            // Unlike shapes, lines are clamped to 0.01..5 mm, so 0 becomes 0.01 and 8 becomes 5.
            var clampedValue = Math.Clamp(value, 0.01, 5);
            if (AreEqual(lineObject.StrokeThickness, clampedValue))
            {
                return false;
            }

            var before = CaptureHistorySnapshot();
            lineObject.StrokeThickness = clampedValue;
            return CommitHistoryEdit(before, $"{lineObject.Name} line thickness changed to {clampedValue:0.###} mm.");
        }

        /// <summary>
        /// Only a different style is committed, and its enum name appears in the message.
        /// </summary>
        public bool SetPrimaryLineStyle(LabelLineStyle lineStyle)
        {
            if (Document is null || PrimaryObject is not LineObject lineObject || lineObject.LineStyle == lineStyle)
            {
                return false;
            }

            var before = CaptureHistorySnapshot();
            lineObject.LineStyle = lineStyle;
            return CommitHistoryEdit(before, $"{lineObject.Name} line style changed to {lineStyle}.");
        }
    }
}

/*
 * Edits one key-point type along a route by chaining delegates that an outside controller must
 * assign before any method runs: list access, creation, parameter copying, add, modify, remove and
 * history steps. AddPoint, ChangePoint and RemovePoint apply the change, raise Changed, then push
 * a history step. The base class exposes untyped versions of these operations over
 * ARPositionedObject. The generic constructor fills them in by casting to TKeypointType, so
 * callers can hold several subcontrollers through the base type and pick one with IsType. Points
 * are located by DistanceOnRoute but stored with a Frame obtained from DistanceToFrame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sydenor.Backend.AR.Controller;
using Sydenor.Backend.AR.Object;
using UnityEngine;

namespace Sydenor.Backend.AR.KeyPoints
{
	/// <summary>
	/// Untyped surface over the delegate slots: the frame, distance and history hooks are assigned
	/// from outside, while the Base* members are assigned by the generic subclass constructor.
	/// </summary>
	public abstract class BaseKeyPointSubcontroller
	{
		public Action Changed;
		public Func<float, float> DistanceToFrame;
		public Func<float, float> FrameToDistance;
		public Action<float> JumpToDistance;
		public Func<float> CurrentDistance;
		public Action<HistoryStep<ARSceneControllerEditor>> HistoryPush;

		public Func<List<ARPositionedObject>> BaseGetPoints;
		public Func<float, ARPositionedObject> BaseGetPointAtDistance;
		public Func<Guid, HistoryStep<ARSceneControllerEditor>> BaseTryRemove;
		public Func<ARPositionedObject> BaseGetCurrentPoint;
		public Func<float, ARPositionedObject> BaseGetPoint;
		public Action<ARPositionedObject> BaseAddPoint;
		public Action<Guid, ARPositionedObject, ARPositionedObject> BasePointModify;
		public Action<ARPositionedObject, ARPositionedObject> BaseCopyPointParams;
		public Func<ARPositionedObject, ARPositionedObject, HistoryStep<ARSceneControllerEditor>> BaseHistoryModify;
		public Func<ARPositionedObject, HistoryStep<ARSceneControllerEditor>> BaseHistoryAdd;

		public abstract bool IsType(ARPositionedObject obj);
	}

	public class KeyPointSubcontroller<
		TKeypointType, TKeypointParams> : BaseKeyPointSubcontroller
		where TKeypointType : ARPositionedObject, IHaveCachedDistance
	{
		public Func<IList<TKeypointType>> GetPoints;
		public Func<float, TKeypointParams> CurrentState;
		public Func<TKeypointType, TKeypointParams> PointParams;
		public Action<TKeypointType> PointAdd;
		public Action<TKeypointType> PointRemove;
		public Action<Guid, TKeypointType, TKeypointType> PointModify;
		public Func<TKeypointParams, TKeypointType> PointCreation;
		public Action<TKeypointParams, TKeypointType> PointModification;
		public Func<TKeypointType, HistoryStep<ARSceneControllerEditor>> HistoryAdd;
		public Func<TKeypointType, HistoryStep<ARSceneControllerEditor>> HistoryRemove;
		public Func<TKeypointType, TKeypointType, HistoryStep<ARSceneControllerEditor>> HistoryModify;

		public KeyPointSubcontroller()
		{
			// Builds a new list on each call, so adding to or removing from the returned list
			// leaves GetPoints untouched.
			BaseGetPoints = () => new List<ARPositionedObject>( GetPoints().Cast<ARPositionedObject>() );
			// Unlike RemovePoint, this path neither raises Changed nor pushes history; it returns
			// the step (null when the id is absent) for the caller to handle.
			BaseTryRemove = TryRemovePointInternal;
			BaseGetCurrentPoint = () => GetCurrentPoint();
			BaseGetPointAtDistance = distance => GetPointAt(distance);
			BaseGetPoint = distance => GetPointAt(distance);
			// These casts throw InvalidCastException for a point of another key-point type, so
			// check IsType before routing an object here.
			BaseAddPoint = point => PointAdd.Invoke((TKeypointType)point);
			BasePointModify = (guid, pointNow, pointBefore) => PointModify.Invoke(guid, (TKeypointType)pointNow, (TKeypointType)pointBefore);
			// Copies by reading the source's parameters through PointParams and applying them to
			// the target through PointModification.
			BaseCopyPointParams = (from, to) => PointModification.Invoke(PointParams.Invoke((TKeypointType)from), (TKeypointType)to);
			BaseHistoryModify = (before, after) => HistoryModify.Invoke((TKeypointType)before, (TKeypointType)after);
			BaseHistoryAdd = point => HistoryAdd.Invoke((TKeypointType)point);
		}

		/// <summary>
		/// Exact type comparison: an instance of a class derived from TKeypointType returns false.
		/// </summary>
		public override bool IsType(ARPositionedObject obj) => obj.GetType() == typeof(TKeypointType);

		public TKeypointParams GetCurrentState() => CurrentState(CurrentDistance());

		/// <summary>
		/// A point matches within 0.5 either side, e.g. DistanceOnRoute 100.3 matches distance 100.
		/// The first match in list order wins, and the result is null when none match.
		/// </summary>
		public TKeypointType GetPointAt(float distance)
			=> GetPoints().FirstOrDefault(x => Mathf.Abs(x.DistanceOnRoute - distance) < 0.5f);

		public TKeypointType GetCurrentPoint() => GetPointAt(CurrentDistance());

		public TKeypointType GetPreviousPoint()
		{
			var editDistance = CurrentDistance();
			// The 0.1 margin skips a point the cursor is on: at editDistance 50, a point at 50.05
			// fails 50.05 < 49.9. This yields the nearest earlier point only if GetPoints is
			// ordered by ascending DistanceOnRoute.
			var point = GetPoints().LastOrDefault(x => x.DistanceOnRoute < editDistance - 0.1f);
			// Use the last point if not found (wrap around)
			point ??= GetPoints().LastOrDefault();

			return point;
		}

		public TKeypointType GetNextPoint()
		{
			var editDistance = CurrentDistance();
			// Mirror of GetPreviousPoint: the margin skips the current point, and the result is
			// null only when the list is empty.
			var point = GetPoints().FirstOrDefault(x => x.DistanceOnRoute > editDistance + 0.1f);
			// Use the first point if not found (wrap around)
			point ??= GetPoints().FirstOrDefault();

			return point;
		}

		public TKeypointType AddPoint(float distance, TKeypointParams parameters)
		{
			// The route distance is turned into a frame, and that frame, not the distance, is what
			// the new point stores.
			var frame = DistanceToFrame(distance);
			var point = PointCreation(parameters);
			point.Frame = frame;

			PointAdd(point);
			Changed?.Invoke();
			HistoryPush(HistoryAdd(point));

			return point;
		}

		public void ChangePoint(Guid guid, float frame, TKeypointParams parameters)
		{
			var point = GetPoints().FirstOrDefault(x => x.Id == guid);
			if (point == null)
			{
				Debug.LogWarning("Trying to modify object that doesn't exist");
				return;
			}

			// Two separate copies are needed: before keeps the untouched state for undo, while
			// backup receives the new frame and parameters. The stored point is not edited here;
			// PointModify receives both copies.
			var before = (TKeypointType)point.BaseBackup();
			var backup = (TKeypointType)point.BaseBackup();
			backup.Frame = frame;
			PointModification(parameters, backup);

			PointModify(point.Id, backup, before);
			Changed?.Invoke();
			HistoryPush(HistoryModify(before, backup));
		}

		public bool RemovePoint(TKeypointType point)
		{
			// A null point is rejected with no callback, event or history entry.
			if (point == null)
				return false;

			PointRemove(point);
			Changed?.Invoke();
			HistoryPush(HistoryRemove(point));

			return true;
		}

		public bool TryRemovePoint(Guid id) => TryRemovePointInternal(id) != null;

		private HistoryStep<ARSceneControllerEditor> TryRemovePointInternal(Guid id)
		{
			var point = GetPoints().FirstOrDefault(x => x.Id == id);
			if (point == null)
				return null;

			// The history step is created while the point is still in the list, before PointRemove
			// runs.
			var history = HistoryRemove(point);
			PointRemove(point);

			return history;
		}
	}
}

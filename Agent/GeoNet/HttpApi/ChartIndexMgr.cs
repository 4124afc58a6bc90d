/*
 * Aligns the data series of sensors at several drops so their samples can be read side by side.
 * The constructor sorts the series by drop number and then by assignment start date. It then
 * groups consecutive series of the same drop into one DropMgr, with an elevation stepped from
 * ElevationDropOne. Each DropMgr treats its series as one concatenated run of points behind a
 * single cursor. LineUpDataSeries moves all cursors onto a common timestamp, and AdvanceAllIndices
 * or AdvanceIndicesByOne then step them together while InRange holds.
 */
using Agent.Core.Alerts;
using Agent.Core.Misc;
using Agent.Core.Exceptions;
using Agent.GeoNet.HttpApi.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using GarveVio.Api;
using static Agent.GeoNet.HttpApi.ChartDataManager;

namespace Agent.GeoNet.HttpApi
{
    public class ChartIndexMgr
    {
        public readonly List<DropMgr> DropMgrs;

        public ChartIndexMgr(List<DataSeriesWithSensor> dataSeriesWithSensors, MemsCollection memsCollection)
        {
            // Sorts the caller's list in place. DropNumber.Value throws if a sensor has no drop
            // number. Within a drop, series end up ordered by assignment start, which
            // AddDataSeries requires.
            dataSeriesWithSensors.Sort((ChartDataManager.DataSeriesWithSensor d1, ChartDataManager.DataSeriesWithSensor d2) =>
                                       {
                                           int result = d1.Sensor.DropNumber.Value - d2.Sensor.DropNumber.Value;
                                           if (result != 0)
                                           {
                                               return result;
                                           }
                                           else
                                           {
                                               return d1.Assignment.StartDate.CompareTo(d2.Assignment.StartDate);
                                           }
                                       }
                                      );
            DropMgrs = CreateDropMgrs(dataSeriesWithSensors, memsCollection);
        }

        private List<DropMgr> CreateDropMgrs(List<DataSeriesWithSensor> dswSensors, MemsCollection memsCollection)
        {
            List<DropMgr> ret = new List<DropMgr>();
            if (dswSensors.Count == 0)
            {
                return ret;
            }
            // Example with DropDirection "1": ElevationDropOne is 100, the drops are 1, 1, 2, 3,
            // and the first sensors of drops 2 and 3 have spacings 2 and 3. The elevations are 100
            // (both drop-1 series share one DropMgr), 102 and 105. With "0" they would be 100, 98
            // and 95.
            double elevation = memsCollection.ElevationDropOne;
            DropMgr currentDropMgr = new DropMgr(dswSensors[0], elevation);
            ret.Add(currentDropMgr);
            for (int idx = 1; idx < dswSensors.Count; ++idx)
            {
                if (dswSensors[idx].Sensor.DropNumber == dswSensors[idx - 1].Sensor.DropNumber)
                {
                    currentDropMgr.AddDataSeries(dswSensors[idx]);
                }
                else
                {
                    // The direction is checked only when a new drop starts, so a collection with a
                    // single drop never validates it.
                    if (memsCollection.DropDirection == "1")
                    {
                        elevation += dswSensors[idx].Sensor.Spacing.Value;
                    }
                    else if (memsCollection.DropDirection == "0")
                    {
                        elevation -= dswSensors[idx].Sensor.Spacing.Value;
                    }
                    else
                    {
                        throw new ApplicationException("CreateDropMgrs: unknown value for Mems Direction: " + memsCollection.DropDirection);
                    }
                    currentDropMgr = new DropMgr(dswSensors[idx], elevation);
                    ret.Add(currentDropMgr);
                }
            }
            return ret;
        }

        /// <summary>
        /// True only while every drop still has a current point. An empty DropMgrs list counts as
        /// in range.
        /// </summary>
        public bool InRange()
        {
            foreach (DropMgr dropMgr in DropMgrs)
            {
                if (! dropMgr.InRange())
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads each drop's current point, so every DropMgr must be in range. With no drops the
        /// result is DateTime.MinValue.
        /// </summary>
        public DateTime LargestCurrentTime()
        {
            DateTime ret = DateTime.MinValue;
            foreach (DropMgr dropMgr in DropMgrs)
            {
                DateTime time = dropMgr.CurrentDropTime();
                ret = ret < time ? time : ret;
            }
            return ret;
        }

        /// <summary>
        /// Picks one stride for all drops so the drop with the fewest points after its cursor can
        /// still supply about numRemaining more samples. Example: 90 and 50 points left with
        /// numRemaining 10 gives 50/10 = 5. With 3 points left it gives 0, which is raised to 1. A
        /// numRemaining of zero throws DivideByZeroException.
        /// </summary>
        public void AdvanceAllIndices(int numRemaining)
        {
            int fewestPointsLeft = int.MaxValue;
            foreach (DropMgr dropMgr in DropMgrs)
            {
                int pointsLeft = dropMgr.NumberOfPoints() - dropMgr.CurrentIndex() - 1;
                if (pointsLeft < fewestPointsLeft)
                {
                    fewestPointsLeft = pointsLeft;
                }
            }
            int numToAdvance = fewestPointsLeft / numRemaining;
            if (numToAdvance <= 0)
            {
                numToAdvance = 1;
            }
            foreach (DropMgr dropMgr in DropMgrs)
            {
                dropMgr.AdvanceIndex(numToAdvance);
            }
        }

        public void AdvanceIndicesByOne()
        {
            foreach (DropMgr dropMgr in DropMgrs)
            {
                dropMgr.AdvanceIndex(1);
            }
        }

        /// <summary>
        /// Each pass takes the latest current timestamp among the drops and pulls every drop
        /// forward to it. If all drops land exactly on that time they are aligned and the method
        /// returns true. Otherwise a drop that overshot sets a later target for the next pass.
        /// False means some drop ran out of points first.
        /// </summary>
        public bool LineUpDataSeries()
        {
            while (InRange())
            {
                DateTime maxTime = LargestCurrentTime();
                bool atMinTime = true;
                foreach (DropMgr dropMgr in DropMgrs)
                {
                    // The && short-circuits, so once one drop misses the target the remaining
                    // drops are not moved in this pass. Their turn comes on a later pass.
                    atMinTime = atMinTime && AdvanceIndexToTime(dropMgr, maxTime);
                }
                if (atMinTime)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Skips points whose Data is null and stops on the first valued point at or after minTime.
        /// It returns true on an exact match and false when that point is later, leaving the cursor
        /// there. It also returns false when the drop runs out of points.
        /// </summary>
        private bool AdvanceIndexToTime(DropMgr dropMgr, DateTime minTime)
        {
            while (dropMgr.InRange())
            {
                if (dropMgr.CurrentValue().HasValue)
                {
                    DateTime time = dropMgr.CurrentDropTime();
                    if (time == minTime)
                    {
                        return true;
                    }
                    else if (time > minTime)
                    {
                        return false;
                    }
                }
                dropMgr.AdvanceIndex(1);
            }
            return false;
        }

        /// <summary>
        /// Presents all series of one drop as a single indexed sequence. The global index _index
        /// falls in series _iDataSeries, whose first point has global index _iStart. _dataPoint
        /// caches the point at that position and is null past the end.
        /// </summary>
        public class DropMgr
        {
            private readonly List<DataSeriesWithSensor> _dataSeriesWithSensors;
            private readonly double _elevation;
            private int _numberPoints;
            private int _index;
            private DataPoint _dataPoint;
            private int _iDataSeries;
            private int _iStart;

            public DropMgr(DataSeriesWithSensor dswSensor, double elevation)
            {
                _dataSeriesWithSensors = new List<DataSeriesWithSensor>() { dswSensor };
                _elevation = elevation;

                dswSensor.Elevation = _elevation;
                _numberPoints = dswSensor.DataSeries.History.Count;
                dswSensor.NumberOfPoints = _numberPoints;
                // An empty first series leaves _dataPoint null until a later series supplies a
                // point.
                if (dswSensor.DataSeries.History.Any())
                {
                    _dataPoint = dswSensor.DataSeries.History.First();
                }
            }

            public void AddDataSeries(DataSeriesWithSensor dswSensor)
            {
                DataSeriesWithSensor lastDSSensor = _dataSeriesWithSensors.Last();
                // Rejects the append unless the previous series has an end date no earlier than
                // its start, and the new series starts no earlier than the previous one.
                if (lastDSSensor.Assignment.EndDate < lastDSSensor.Assignment.StartDate)
                {
                    throw new ApplicationException("AddDataSeries: end date of previous data series either not set or less than start date of previous series");
                }
                if (lastDSSensor.Assignment.StartDate > dswSensor.Assignment.StartDate)
                {
                    throw new ApplicationException("AddDataSeries: data series must be added in start date order");
                }
                _dataSeriesWithSensors.Add(dswSensor);
                dswSensor.Elevation = _elevation;
                int numPoints = dswSensor.DataSeries.History.Count;
                dswSensor.NumberOfPoints = numPoints;
                _numberPoints += numPoints;
                // If the drop had no current point yet, for example because its earlier series
                // were empty, advancing by zero resolves the cursor into the newly added points.
                if (_dataPoint == null && _index < _numberPoints)
                {
                    AdvanceIndex(0);
                }
            }

            public double Elevation()
            {
                return _elevation;
            }

            public int NumberOfPoints()
            {
                return _numberPoints;
            }

            public bool InRange()
            {
                return _index < _numberPoints;
            }

            public int CurrentIndex()
            {
                return _index;
            }

            /// <summary>
            /// Dereferences _dataPoint, as does CurrentDropTime, so both are valid only while a
            /// current point exists.
            /// </summary>
            public double? CurrentValue()
            {
                return _dataPoint.Data;
            }

            public DateTime CurrentDropTime()
            {
                return _dataPoint.TimeStamp;
            }

            public IGeoNetSensorInfo CurrentSensorInfo()
            {
                return _dataSeriesWithSensors[_iDataSeries].Sensor;
            }

            /// <summary>
            /// Moves the global cursor, then walks forward over the series until it finds the one
            /// that contains the cursor. Example: with series of 3 and 4 points and index 5, 0+3 is
            /// not above 5, so _iStart becomes 3 and series 1 is checked. Then 3+4 &gt; 5, which
            /// gives History[2]. The series position only moves forward, which matches the
            /// non-negative advances used in this file.
            /// </summary>
            public void AdvanceIndex(int advance)
            {
                _index += advance;
                if (_index < _numberPoints)
                {
                    while (_iDataSeries < _dataSeriesWithSensors.Count)
                    {
                        if (_iStart + _dataSeriesWithSensors[_iDataSeries].NumberOfPoints > _index)
                        {
                            _dataPoint = _dataSeriesWithSensors[_iDataSeries].DataSeries.History[_index - _iStart];
                            return;
                        }
                        else
                        {
                            _iStart += _dataSeriesWithSensors[_iDataSeries].NumberOfPoints;
                            _iDataSeries++;
                        }
                    }
                }
                else
                {
                    _dataPoint = null;
                }
            }
        }
    }
}

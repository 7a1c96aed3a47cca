namespace ObsaVio.DeviceDiscovery
{
    using System;
    using System.Collections.Generic;
    using AlraRia;

    /// <summary>
    /// The apollo drive comparer  Compare/Equal Drives by using DriveLetters
    /// </summary>
    public class ApolloDriveLetterComparer : IComparer<IApolloDrive>, IEqualityComparer<IApolloDrive>
    {
        /// <summary>
        /// Compare method to compare two IApolloDrives for ordering
        /// </summary>
        /// <param name="x">
        /// IApolloDrive.
        /// </param>
        /// <param name="y">
        /// IApolloDrive.
        /// </param>
        /// <returns>
        /// int value.
        /// </returns>
        public int Compare(IApolloDrive x, IApolloDrive y)
        {
            // Null sorts before any drive, and two nulls compare as equal, so a list holding nulls
            // can still be sorted without throwing.
            if (x == null)
            {
                if (y == null)
                {
                    return 0;
                }

                return -1;
            }

            if (y == null)
            {
                return 1;
            }

            // This is an instance call, so a drive whose DriveLetters is null throws here, while
            // Equals accepts a null value.
            return x.DriveLetters.CompareTo(y.DriveLetters);
        }

        /// <summary>
        /// Compare members for equality.
        /// </summary>
        /// <param name="x">
        /// IApolloDrive.
        /// </param>
        /// <param name="y">
        /// IApolloDrive.
        /// </param>
        /// <returns>
        /// boolean value True if x and y are equal otherwise False.
        /// </returns>
        public bool Equals(IApolloDrive x, IApolloDrive y)
        {
            // Unlike Compare, two nulls are not equal here, so Equals and Compare disagree when
            // both arguments are null.
            if (x == null)
            {
                return false;
            }

            if (y == null)
            {
                return false;
            }

            // The static string.Equals treats two null DriveLetters as equal and compares
            // case-sensitively, so "E:" and "e:" differ.
            return string.Equals(x.DriveLetters, y.DriveLetters);
        }

        /// <summary>
        /// GetHashCode is a method that gets the hash code for this object, the hash code is calculated from the DriveLetters.
        /// </summary>
        /// <param name="obj">The IApolloDrive object.</param>
        /// <returns>Calculated hash value.</returns>
        public int GetHashCode(IApolloDrive obj)
        {
            // Must hash the same key that Equals tests; a null DriveLetters throws here even
            // though Equals accepts it.
            return obj.DriveLetters.GetHashCode();
        }

        /// <summary>
        /// Gets an instance of this object.
        /// </summary>
        public static ApolloDriveLetterComparer DriveLetterComparer
        {
            // A new comparer is returned on each access; it holds no state, so instances are
            // interchangeable.
            get
            {
                return new ApolloDriveLetterComparer();
            }
        }
    }
}

namespace ObsaVio.DeviceDiscovery
{
    using System.Collections.Generic;
    using AlraRia;

    /// <summary>
    /// The apollo drive comparer  Compare/Equal Drives by using UniqueIdentifier
    /// </summary>
    public class ApolloDriveComparer : IComparer<IApolloDrive>, IEqualityComparer<IApolloDrive>
    {
        /// <summary>
        /// Compare method to compare two Apolloddrives for ordering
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

            return x.UniqueIdentifier().CompareTo(y.UniqueIdentifier());
        }

        /// <summary>
        /// Compare members for equality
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

            // Equality must use the same key as GetHashCode, or hashed collections will miss
            // duplicates.
            return x.UniqueIdentifier().Equals(y.UniqueIdentifier());
        }

        /// <summary>
        /// GetHashCode is a method that gets the hash code for this object, the hash code is calculated from the UniqueIdentifier.
        /// </summary>
        /// <param name="obj">The IApolloDrive object.</param>
        /// <returns>Calculated hash value.</returns>
        public int GetHashCode(IApolloDrive obj)
        {
            // A null drive is not guarded here, unlike in Compare and Equals.
            return obj.UniqueIdentifier().GetHashCode();
        }

        /// <summary>
        /// Gets an instance of this object.
        /// </summary>
        public static ApolloDriveComparer DriveComparer
        {
            // A new comparer is returned on each access; it holds no state, so instances are
            // interchangeable.
            get
            {
                return new ApolloDriveComparer();
            }
        }
    }
}

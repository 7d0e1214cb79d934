using System;
using System.Collections;
using System.Collections.Generic;

namespace Syvetra.Tools
{
    /// <summary>
    /// Enumerator to enumerate parameters presesented with <see cref="ViewPar"/>-class.
    /// </summary>
    public class ViewParEnumerator : IEnumerator<ViewPar>, IEnumerator, IDisposable
    {
        /// <summary>
        /// The array of <see cref="ViewPar"/>-class instance that holds parameters.
        /// </summary>
        private readonly ViewPar[] viewPars;

        /// <summary>
        /// Position that this enumerator points to. -1 means the beginning
        /// of the list (see MoveNext()).
        /// </summary>
        private int position = -1;

        /// <summary>
        /// Explicitly implemented member that returns the current element (property Current).
        /// </summary>
        object IEnumerator.Current
        {
            // Non-generic access goes to the typed Current, so both share the same bounds checks.
            get
            {
                return Current;
            }
        }

        /// <summary>
        /// Returns ViewPar instance that the ViewParEnumerator points to, at the moment.
        /// </summary>
        public ViewPar Current
        {
            get
            {
                // Before the first MoveNext (position -1) or past the end, the index is out of
                // range and is reported as InvalidOperationException, as IEnumerator requires.
                try
                {
                    // Return par that position points to
                    return viewPars[position];
                }
                catch (IndexOutOfRangeException)
                {
                    throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// Constructor of ViewParEnumerator.
        /// </summary>
        /// <param name="viewPars">The array of <see cref="ViewPar"/>-class instance
        /// that holds parameters that should be enumerated.</param>
        public ViewParEnumerator(ViewPar[] viewPars)
        {
            this.viewPars = viewPars;
        }

        /// <summary>
        /// Move the ViewParEnumarator to next element if available.
        /// </summary>
        /// <returns>False, if there are not so many elements after the current point,
        /// else true.</returns>
        public bool MoveNext()
        {
            // Position keeps rising on calls after the end; MoveNext keeps returning false and
            // Current keeps throwing.
            position++;
            return position < viewPars.Length;
        }

        /// <summary>
        /// Moves the ViewParEnumarator to default state.
        /// </summary>
        public void Reset()
        {
            // Returns to the state before the first element, so the next MoveNext goes to index 0.
            position = -1;
        }

        /// <summary>
        /// Implicitly defined, not used in application!
        /// </summary>
        public void Dispose()
        {
        }
    }
}

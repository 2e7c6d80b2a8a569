using CommonLib.Interfaces;

namespace CommonLib.Classes
{
    /// <summary>
    /// The forces of up to six sensors of one sample.
    /// </summary>
    public struct ForcesStruct : IForcesStruct
    {
        public const int Length = 6;

        private float _f0, _f1, _f2, _f3, _f4, _f5;

        public float this[int i]
        {
            get => i switch { 0 => _f0, 1 => _f1, 2 => _f2, 3 => _f3, 4 => _f4, 5 => _f5, _ => throw new System.IndexOutOfRangeException() };
            set
            {
                switch (i)
                {
                    case 0: _f0 = value; break;
                    case 1: _f1 = value; break;
                    case 2: _f2 = value; break;
                    case 3: _f3 = value; break;
                    case 4: _f4 = value; break;
                    case 5: _f5 = value; break;
                    default: throw new System.IndexOutOfRangeException();
                }
            }
        }

        public float TotalForce => _f0 + _f1 + _f2 + _f3 + _f4 + _f5;
    }
}

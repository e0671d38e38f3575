/// <summary>
/// Generic delegates returning TResult whose last parameter is passed by ref.
/// </summary>
internal delegate TResult RetHandler<T1, T2, T3, T4, TResult>(T1 p0, T2 p1, T3 p2, ref T4 p3);
internal delegate TResult RetHandler2<T1, T2, T3, T4, T5, TResult>(T1 p0, T2 p1, T3 p2, T4 p3, ref T5 p4);

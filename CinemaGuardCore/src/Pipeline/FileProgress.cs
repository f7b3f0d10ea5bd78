namespace CinemaGuard.Core.Pipeline;

/// <summary>
/// How far the file this pipeline is working on has got, as a number that only ever goes up.
///
/// One pipeline drives several encodes and several reads through progress reporters of their own,
/// one per output, and those reporters know nothing of each other. If each of them reported how
/// far it had got on its own, the bar would jump back whenever one step started after another
/// had finished.
///
/// Every step is given its own share of the file, and the figure that is reported is how much
/// of the total those shares have turned into. It never falls below what was reported before.
///
/// Several of the reporters deliver what they measured from more than one thread at once, so
/// the state is kept under a lock rather than relied on to be touched by one thread at a time.
/// </summary>
public sealed class FileProgress
{
    /// <summary>
    /// Guards every field below, since reports come in from several threads.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, double> _weights = new(StringComparer.Ordinal);
    private readonly Dictionary<string, double> _fractions = new(StringComparer.Ordinal);

    /// <summary>
    /// Only ever raised, never lowered, so a step planned late or a share moved cannot make the bar
    /// go back.
    /// </summary>
    private double _percent;

    public double Percent
    {
        get
        {
            lock (_gate)
                return _percent;
        }
    }

    /// <summary>
    /// The sum of the shares of all the steps planned so far.
    /// </summary>
    public double TotalWeight
    {
        get
        {
            lock (_gate)
                return _weights.Values.Sum();
        }
    }

    /// <summary>
    /// Whether the step already has an estimate.
    /// </summary>
    public bool Has(string step)
    {
        lock (_gate)
            return _weights.ContainsKey(step);
    }

    /// <summary>
    /// Gives a step its share. Handing a step one again moves its share. A share of nothing or
    /// less removes the step, for the time when nothing will be done after all.
    /// </summary>
    public void Plan(string step, double weight)
    {
        lock (_gate)
        {
            // A share of zero or less takes the step out of the total rather than leaving it to
            // weigh nothing.
            if (weight > 0)
                _weights[step] = weight;
            else
                _weights.Remove(step);

            // Replanning changes the total, so the percentage is worked out again; it may only
            // stay or rise.
            Update();
        }
    }

    /// <summary>
    /// Takes a step's share back, for when that step turns out to be combined with another or
    /// not needed at all.
    /// </summary>
    public void Drop(string step) => Plan(step, 0);

    /// <summary>
    /// How much of a step's work has been done so far, from zero to one. The report for a step
    /// that is not, or no longer, planned is dropped.
    /// </summary>
    public void Report(string step, double fraction)
    {
        lock (_gate)
        {
            // A report for an unplanned step would otherwise add to the done work without adding
            // to the total.
            if (!_weights.ContainsKey(step))
                return;

            _fractions[step] = Math.Clamp(fraction, 0d, 1d);
            Update();
        }
    }

    public void Complete(string step) => Report(step, 1d);

    private void Update()
    {
        double total = _weights.Values.Sum();
        // With nothing planned, the last percentage stands rather than dividing by zero.
        if (total <= 0)
            return;

        // A step that has reported nothing counts as not started. Shares 10 and 30 at 1 and 0.5
        // give 25 of 40, so 62.5%.
        double done = _weights.Sum(pair => pair.Value * _fractions.GetValueOrDefault(pair.Key));

        // Nothing reports the whole file, because the bar is handed over once the file has been
        // written, so the estimate is kept short of the end rather than run past it.
        _percent = Math.Max(_percent, Math.Min(99.5, done / total * 100d));
    }
}

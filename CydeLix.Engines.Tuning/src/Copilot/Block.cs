namespace CydeLix.Engines.Tuning.Copilot;
// Copilot's building blocks.
//
// Every paragraph and every list in the report is a Block with two jobs: Render()
// says what it is, and Shrink() says what's left of it if it has to be cut to fit
// the answer's word budget. The composer renders every block, measures the total,
// and — if it's over budget — shrinks the lowest-value block (highest Priority
// number) and asks again. So deciding what survives a tight budget is one Priority
// on one block, not a per-template cut list.
//
// Blocks are immutable records — value equality, and `with`-copyable so Shrink()
// is `this with { Rows = shorter }`.
public abstract record Block(int Priority, bool Required = false)
{
    /// <summary>
    /// Composer calls this on every pass to measure the total, so a Render must always produce the
    /// same output for the same block.
    /// </summary>
    public abstract string Render();
    /// <summary>
    /// The word cost charged against the budget; a block whose Shrink gives null has nothing left
    /// to trim.
    /// </summary>
    public abstract int Words { get; }

    // The block with the least value left, or null when nothing's left to give.
    public virtual Block? Shrink() => null;
}

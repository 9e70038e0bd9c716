/*
 * Pairs one page category with the count its histogram bucket reported. The category facet reader
 * in FacetExtensions builds these, and both values are fixed by the constructor.
 */
namespace Jalrelix.EPiServer.Cms {
  using global::EPiServer.DataAbstraction;

  /// <summary>
  /// Represents a category with a count value.
  /// </summary>
  public class CategoryCount {
    /// <summary>
    /// Initializes a new instance of the <see cref="CategoryCount" /> class.
    /// </summary>
    /// <param name="category">The category.</param>
    /// <param name="count">The count value.</param>
    public CategoryCount(Category category, int count) {
      this.Category = category;
      this.Count = count;
    }

    /// <summary>
    /// Gets the category.
    /// </summary>
    public Category Category { get; private set; }

    /// <summary>
    /// Gets the count value.
    /// </summary>
    public int Count { get; private set; }
  }
}

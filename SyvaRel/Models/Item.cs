/*
 * Plain data record holding a string identifier, a short text and a longer description.
 */
namespace SyvaRel.Models;

public class Item
{
	public string Id { get; set; }
	public string Text { get; set; }
	public string Description { get; set; }
}

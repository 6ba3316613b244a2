"""Count the words of a text and list the most common ones.

Uses only the standard library, so it runs with any interpreter.
"""

from collections import Counter

TEXT = """
Python is a programming language that lets you work quickly
and integrate systems more effectively. Python is easy to read,
and Python code is easy to share.
"""


def words(text: str) -> list[str]:
    """Split the text into lower-case words without punctuation."""
    cleaned = "".join(c.lower() if c.isalnum() else " " for c in text)
    return cleaned.split()


def main() -> None:
    counts = Counter(words(TEXT))
    print(f"{sum(counts.values())} words, {len(counts)} different")
    for word, count in counts.most_common(5):
        print(f"{word:>12} {count}")


if __name__ == "__main__":
    main()

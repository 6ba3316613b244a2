"""Ask for a name and greet it. Run with F5, then type in the terminal."""


def greeting(name: str) -> str:
    """Build the greeting, falling back to a friendly default for an empty name."""
    return f"Hello, {name.strip() or 'world'}!"


if __name__ == "__main__":
    print(greeting(input("What is your name? ")))

"""Store values in variables and show them with print().

Run this file (F5, or Execute › Run) and compare what appears in the output
with the code below. Then change the values and run it again.
"""

# A variable is a name for a value. The = sign gives the name its value.
name = "Ada"
year = 1843

# print() shows values in the output. Several values are separated by spaces.
print("Hello,", name)

# An f-string puts values straight into text: write f before the quotes and
# the variable in braces.
print(f"{name} wrote the first program in {year}.")

# Variables can change, and new values can be computed from old ones.
year = year + 180
print(f"That was about {year - 1843} years before {year}.")

# Try it: make a variable for your own name and print a greeting with it.
